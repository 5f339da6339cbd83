/*
 * Runs an unattended squirrel check in the scene "CartoonDargonVerySmall" when the game is
 * launched with the review flag, then writes images, CSV traces and a result file into the
 * directory given after that flag. Install creates a persistent host whose Start loads the scene
 * and steps one of two capture coroutines by hand, so any exception becomes Failure.txt and exit
 * code 1. CapturePlayerApproach teleports the real dragon to frighten each squirrel in turn.
 * Capture instead uses placed threat objects for up to 150 seconds and grades motion smoothness
 * and the full climb, perch and descent cycle. Both coroutines restore what they disabled in
 * finally blocks, and both draw stills through CaptureImage.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace DradeRa.Creatures.Wildlife
{
    /// <summary>Boots the shipping scene unattended and captures approach, climb, perch and descent frames.</summary>
    public sealed class SquirrelWorldReview : MonoBehaviour
    {
        private const string Argument = "-woodlandSquirrelReview";
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // Ordinary launches without the flag leave the game untouched; nothing below runs.
            if (!System.Environment.GetCommandLineArgs().Contains(Argument)) return;
            DradeRaSave.BeginIsolatedContractTest("WoodlandSquirrels");
            // DontDestroyOnLoad keeps the host and its Start coroutine alive through the
            // LoadSceneAsync call in Start.
            var host = new GameObject("Woodland Squirrel Review"); DontDestroyOnLoad(host); host.AddComponent<SquirrelWorldReview>();
        }
        private IEnumerator Start()
        {
            Application.runInBackground = true;
            string[] args = System.Environment.GetCommandLineArgs();
            // The output directory is the argument right after the review flag.
            string directory = args[System.Array.IndexOf(args, Argument) + 1]; Directory.CreateDirectory(directory);
            if (SceneManager.GetActiveScene().name != "CartoonDargonVerySmall")
                yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            // One extra frame lets the loaded scene's own Start methods run before the coroutine
            // searches it for squirrels.
            yield return null;
            var routine = args.Contains("-squirrelPlayerApproach") ? CapturePlayerApproach(directory) : Capture(directory);
            // The routine is advanced by hand because C# forbids yield return inside a try that
            // has a catch. MoveNext sits in the try, and the yield stays outside it.
            while (true)
            {
                bool moved;
                try { moved = routine.MoveNext(); }
                catch (System.Exception error)
                {
                    Debug.LogException(error);
                    File.WriteAllText(Path.Combine(directory, "Failure.txt"), error.ToString());
                    Application.Quit(1);
                    yield break;
                }
                if (!moved) break;
                // Forwarding Current hands the inner WaitForSeconds or null to Unity, so the inner
                // routine keeps its own timing.
                yield return routine.Current;
            }
            // Without the quit flag the player stays running after a pass for inspection. A
            // failure always quits with code 1.
            if (args.Contains("-squirrelReviewQuit")) Application.Quit();
        }
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        struct Agent { public WowDragonController player; public Rigidbody body; public SquirrelBehaviour[] squirrels; public System.Text.StringBuilder trace; public float started; public string directory; public Camera camera; }
        public static IEnumerator CapturePlayerApproach(string directory)
        {
            var a = new Agent { directory = directory };
            Directory.CreateDirectory(a.directory);
            a.player = Object.FindFirstObjectByType<WowDragonController>();
            // The approach test needs the dragon itself to carry a WildlifeThreat, because moving
            // the dragon is the only danger it creates.
            if (!a.player || !a.player.GetComponent<WildlifeThreat>()) throw new System.InvalidOperationException("Playable dragon has no wildlife presence");
            a.squirrels = Object.FindObjectsByType<SquirrelBehaviour>().OrderBy(s => s.name).ToArray();
            // Sorting by name fixes the order in which the squirrels are handled and listed in the
            // trace.
            if (a.squirrels.Length != 2) throw new System.InvalidOperationException("Expected two shipping squirrels");
            var modal = Object.FindObjectsByType<MonoBehaviour>().Where(b => b.enabled && (b.GetType().Name == "MissionTimelineController" || b.GetType().Name == "DradeRaplayHud")).ToArray();
            foreach (var b in modal) { b.StopAllCoroutines(); b.enabled = false; }
            Time.timeScale = 1f;
            // The controller flag, kinematic flag and position are saved here and put back in the
            // finally block.
            a.body = a.player.GetComponent<Rigidbody>(); bool controller = a.player.enabled, kinematic = a.body && a.body.isKinematic; var rest = a.player.transform.position;
            // The camera stays disabled, so it draws only when CaptureImage calls Render.
            a.camera = new GameObject("Player approach review camera").AddComponent<Camera>(); a.camera.enabled = false; a.camera.nearClipPlane = .05f; a.camera.farClipPlane = 1500f; a.camera.fieldOfView = 50f;
            // With the controller off and the body kinematic, positions set by Position are not
            // undone by input or physics.
            a.player.enabled = false; if (a.body) a.body.isKinematic = true;
            a.trace = new System.Text.StringBuilder("seconds,name,behaviour,motion,position,threat,refuge\n"); a.started = Time.time;
            try
            {
                // Forty-five seconds of undisturbed behaviour are traced at half-second intervals
                // before any approach.
                while (Time.time - a.started < 45f) { Trace(ref a); yield return new WaitForSeconds(.5f); }
                foreach (var s in a.squirrels)
                {
                    Vector3 p = s.transform.position;
                    // Placing the dragon 6.4 m along +X from the squirrel must make it reserve a
                    // refuge tree within 8 seconds.
                    Position(p + Vector3.right * 6.4f, ref a);
                    float until = Time.time + 8f; while (!s.Refuge && Time.time < until) { Trace(ref a); yield return null; }
                    if (!s.Refuge) throw new System.InvalidOperationException("Player presence did not select a reachable tree: " + s.name);
                    // Stepping 20 m away and waiting out Flee sets up renewed danger: the squirrel
                    // must still be running to the tree it reserved, not have dropped it.
                    Position(p + Vector3.right * 20f, ref a); until = Time.time + 4f;
                    while (s.Behaviour == WildlifeBehaviour.Flee && Time.time < until) { Trace(ref a); yield return null; }
                    if (s.Motion != WildlifeMotion.GroundRun || !s.Refuge) throw new System.InvalidOperationException("Renewed-danger setup must still be approaching its reserved tree");
                    Position(s.transform.position + Vector3.right * 2f, ref a); until = Time.time + 45f;
                    bool climb = false, perch = false;
                    while (Time.time < until)
                    {
                        // While the squirrel runs, the dragon is kept 2 m beside it every 0.2 s so
                        // the danger stays close all the way to the trunk.
                        if (s.Motion == WildlifeMotion.GroundRun) Position(s.transform.position + Vector3.right * 2f, ref a);
                        Trace(ref a);
                        if (!climb && s.Motion == WildlifeMotion.ClimbLoop) { climb = true; CaptureActor(s, "Climb", ref a); }
                        // Perch counts only after a climb was seen, so a squirrel already in
                        // BranchLook before climbing does not pass.
                        if (climb && s.Motion == WildlifeMotion.BranchLook) { perch = true; CaptureActor(s, "Perch", ref a); break; }
                        yield return new WaitForSeconds(.2f);
                    }
                    if (!perch) throw new System.InvalidOperationException(string.Format("Actual player's renewed approach stranded {0}; moved={1:F3}", s.name, Vector3.Distance(p, s.transform.position)));
                    // Sending the dragon back to its start position removes the danger. The loop
                    // then waits up to 45 s for the squirrel to give up its refuge.
                    Position(rest, ref a); until = Time.time + 45f; bool returned = false;
                    while (Time.time < until && s.Refuge) { returned |= s.Motion == WildlifeMotion.Descend; Trace(ref a); yield return new WaitForSeconds(.2f); }
                    // Passing needs a Descend seen during the wait, no refuge held, and a NavMesh
                    // point within 0.15 m of the squirrel.
                    if (!returned || s.Refuge || !NavMesh.SamplePosition(s.transform.position, out _, .15f, NavMesh.AllAreas)) throw new System.InvalidOperationException("Squirrel did not return safely after the player left: " + s.name);
                }
                File.WriteAllText(Path.Combine(a.directory, "PlayerApproachResult.txt"), "PLAYER_APPROACH pass=True squirrels=2 renewedDanger=True climbed=True perched=True descended=True; actual shipping dragon with controlled positioning, original threats enabled, 45 seconds ordinary behaviour before approach; modal mission/HUD disabled for unattended test");
            }
            finally { Position(rest, ref a); a.player.enabled = controller; if (a.body) a.body.isKinematic = kinematic; foreach (var b in modal) if (b) b.enabled = true; Object.Destroy(a.camera.gameObject); }
        }
        /// <summary>
        /// SyncTransforms pushes the teleport to physics at once, so threat sensing in the same
        /// frame sees the new position.
        /// </summary>
        static void Position(Vector3 position, ref Agent a) { a.player.transform.position = position; if (a.body) a.body.position = position; Physics.SyncTransforms(); }
        /// <summary>
        /// Each call adds one row per squirrel and rewrites the whole CSV, so a run that throws
        /// still leaves its trace up to that moment.
        /// </summary>
        static void Trace(ref Agent a) { foreach (var s in a.squirrels) a.trace.AppendLine(string.Format("{0:F2},{1},{2},{3},{4},{5:F3},{6}", Time.time - a.started, s.name, s.Behaviour, s.Motion, s.transform.position, WildlifeThreat.Sense(s.transform.position, out _), s.Refuge)); File.WriteAllText(Path.Combine(a.directory, "PlayerApproach.csv"), a.trace.ToString()); }
        /// <summary>
        /// The camera sits 3 m out on X and Z and 1.5 m above a point 0.25 m over the squirrel.
        /// Spaces are stripped from the file name, so "Red One" with phase Climb writes
        /// RedOneClimb.png.
        /// </summary>
        static void CaptureActor(SquirrelBehaviour s, string phase, ref Agent a) { var focus = s.transform.position + Vector3.up * .25f; a.camera.transform.position = focus + new Vector3(3f, 1.5f, 3f); a.camera.transform.LookAt(focus); CaptureImage(a.camera, Path.Combine(a.directory, s.name.Replace(" ", "") + phase + ".png")); }
        public static IEnumerator Capture(string directory)
        {
            Directory.CreateDirectory(directory);
            var squirrels = FindObjectsByType<SquirrelBehaviour>(FindObjectsSortMode.None).OrderBy(s => s.name).ToArray();
            if (squirrels.Length != 2) throw new System.InvalidOperationException("Expected two shipping squirrels");
            // Unlike the approach run, this one disables every matching mission or HUD behaviour
            // whether enabled or not, and does not re-enable them.
            var modal = FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).Where(b => b.GetType().Name == "MissionTimelineController" || b.GetType().Name == "DradeRaplayHud").ToArray();
            foreach (var b in modal) { b.StopAllCoroutines(); b.enabled = false; }
            foreach (var canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.None)) canvas.enabled = false;
            foreach (var existing in FindObjectsByType<Camera>(FindObjectsSortMode.None)) existing.enabled = false;
            Time.timeScale = 1f;
            // The time of day is set by reflection to 10, so frames share the same lighting. If
            // the controller or method is absent, the call is skipped.
            var fantasy = FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).FirstOrDefault(b => b.GetType().Name == "FantasyDayNightController"); fantasy?.GetType().GetMethod("SetTimeOfDay")?.Invoke(fantasy, new object[] { 10f });
            // Only threats that were enabled are recorded, so the finally block re-enables exactly
            // those.
            var playerThreats = FindObjectsByType<WildlifeThreat>(FindObjectsSortMode.None).Where(t => t.enabled).ToArray();
            foreach (var threat in playerThreats) threat.enabled = false;
            var threatObjects = new System.Collections.Generic.List<GameObject>();
            var cameraObject = new GameObject("Squirrel review camera").AddComponent<Camera>();
            cameraObject.nearClipPlane = .02f; cameraObject.farClipPlane = 1500f; cameraObject.fieldOfView = 42f;
            foreach (var listener in FindObjectsByType<AudioListener>(FindObjectsSortMode.None)) listener.enabled = false;
            // The review camera gets the only active AudioListener after all existing listeners
            // are turned off.
            cameraObject.gameObject.AddComponent<AudioListener>();
            var visited = squirrels.Select(_ => new System.Collections.Generic.HashSet<WildlifeMotion>()).ToArray();
            var reached = new System.Collections.Generic.HashSet<WildlifeMotion>();
            var starts = squirrels.Select(s => s.transform.position).ToArray();
            var startRotations = squirrels.Select(s => s.transform.rotation).ToArray();
            // holdTimes counts how long each squirrel has stayed still while climbing. The other
            // three values are the worst frame step, stillness and turn rate across both
            // squirrels.
            var holdTimes = new float[squirrels.Length]; float longestPause = 0f, maxStep = 0f, maxTurn = 0f;
            int climbEnterSamples = 0, climbExitSamples = 0, sequence = 0;
            float nextSequence = 0f;
            float started = Time.time, realStarted = Time.realtimeSinceStartup;
            var trajectory = new System.Text.StringBuilder("seconds,name,behaviour,motion,x,y,z,refuge\n");
            float nextTrajectory = 0f;
            bool settledAtPerch = false, returnedAfterLongDelay = false;
            try
        {
            foreach (var squirrel in squirrels)
            {
                var threat = new GameObject("Controlled wildlife threat");
                // Each squirrel gets its own threat 1.5 m along -X from where it starts.
                threat.transform.position = squirrel.transform.position + Vector3.left * 1.5f;
                threat.AddComponent<WildlifeThreat>(); threatObjects.Add(threat);
                // AlwaysAnimate keeps animator state advancing when the squirrel is off screen, so
                // its Motion and animation stay in step.
                squirrel.GetComponentInChildren<Animator>().cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
            while (Time.time - started < 150f)
            {
                for (int i = 0; i < squirrels.Length; i++)
                {
                    var squirrel = squirrels[i];
                    if (!squirrel.enabled || !float.IsFinite(squirrel.transform.position.sqrMagnitude)) throw new System.InvalidOperationException("Invalid squirrel actor");
                    visited[i].Add(squirrel.Motion);
                    // starts holds last frame's position, so step is this frame's travel. Any
                    // single-frame move of 0.06 m or more, in any motion, fails the run.
                    float step = Vector3.Distance(squirrel.transform.position, starts[i]);
                    maxStep = Mathf.Max(maxStep, step);
                    if ((squirrel.Motion == WildlifeMotion.ClimbEnter || squirrel.Motion == WildlifeMotion.ClimbLoop || squirrel.Motion == WildlifeMotion.ClimbExit || squirrel.Motion == WildlifeMotion.BranchMove || squirrel.Motion == WildlifeMotion.Descend) && Time.deltaTime > 0f)
                    {
                        // Stillness is timed only during climb, branch and descent motions. For
                        // example, eight frames of 0.02 s with no movement gives 0.16 s and fails
                        // the 0.15 s limit.
                        holdTimes[i] = step < .00001f ? holdTimes[i] + Time.deltaTime : 0f;
                        longestPause = Mathf.Max(longestPause, holdTimes[i]);
                        // Rotation since last frame divided by frame time gives degrees per
                        // second. For example, 5° in 0.02 s is 250°/s, just under the 260 limit.
                        maxTurn = Mathf.Max(maxTurn, Quaternion.Angle(startRotations[i], squirrel.transform.rotation) / Time.deltaTime);
                        if (step > .00001f && squirrel.Motion == WildlifeMotion.ClimbEnter) climbEnterSamples++;
                        if (step > .00001f && squirrel.Motion == WildlifeMotion.ClimbExit) climbExitSamples++;
                    }
                    else holdTimes[i] = 0f;
                    starts[i] = squirrel.transform.position;
                    startRotations[i] = squirrel.transform.rotation;
                }
                // The camera follows the first squirrel from its right side, 1.6 m out, 0.35 m up
                // and 0.1 m behind. It aims at a point 0.24 m along the squirrel's own up axis.
                var first=squirrels[0]; var focus=first.transform.position+first.transform.up*.24f;
                cameraObject.transform.position=focus+first.transform.right*1.6f+first.transform.up*.35f-first.transform.forward*.1f;
                cameraObject.transform.LookAt(focus,Vector3.up);
                // This takes at most twelve frames, one each 0.25 s of ClimbLoop, named
                // ClimbSequence00 to ClimbSequence11.
                if(first.Motion==WildlifeMotion.ClimbLoop&&Time.time>=nextSequence&&sequence<12){nextSequence=Time.time+.25f;CaptureImage(cameraObject,Path.Combine(directory,"ClimbSequence"+(sequence++).ToString("D2")+".png"));}
                if (!reached.Contains(first.Motion))
                {
                    var currentState = first.GetComponentInChildren<Animator>().GetCurrentAnimatorStateInfo(0);
                    // A still is taken only when an Animator state named exactly like the Motion
                    // value has played past 25% with no transition, so the frame shows the settled
                    // pose.
                    if (currentState.IsName(first.Motion.ToString()) && !first.GetComponentInChildren<Animator>().IsInTransition(0))
                    {
                        currentState = first.GetComponentInChildren<Animator>().GetCurrentAnimatorStateInfo(0);
                        if (currentState.normalizedTime > .25f) { CaptureImage(cameraObject, Path.Combine(directory, first.Motion + ".png")); reached.Add(first.Motion); }
                    }
                }
                // The file on disk is the once-only flag for ClimbMid and DescendMid. The heights
                // are measured from the refuge's Ground point.
                if (first.Motion == WildlifeMotion.ClimbLoop && first.Refuge && first.transform.position.y > first.Refuge.Ground.y + 1.2f && !File.Exists(Path.Combine(directory, "ClimbMid.png"))) CaptureImage(cameraObject, Path.Combine(directory, "ClimbMid.png"));
                if (first.Motion == WildlifeMotion.Descend && first.Refuge && first.transform.position.y < first.Refuge.Ground.y + 1.5f && first.transform.position.y > first.Refuge.Ground.y + .8f && !File.Exists(Path.Combine(directory, "DescendMid.png"))) CaptureImage(cameraObject, Path.Combine(directory, "DescendMid.png"));
                // Eight views at 45° steps circle the focus at 1.1 m, slightly below it. View 2
                // has angle π/2, giving an offset of (0, -0.132, 1.1).
                if (first.Motion == WildlifeMotion.BranchSit && !File.Exists(Path.Combine(directory, "PerchView0.png"))) for(int view=0;view<8;view++){float angle=view*Mathf.PI/4f;cameraObject.transform.position=focus+new Vector3(Mathf.Cos(angle),-.12f,Mathf.Sin(angle))*1.1f;cameraObject.transform.LookAt(focus);CaptureImage(cameraObject,Path.Combine(directory,"PerchView"+view+".png"));}
                // Invariant formatting keeps decimal points in the CSV whatever the machine's
                // locale.
                if(Time.time>=nextTrajectory){nextTrajectory=Time.time+.2f;foreach(var s in squirrels)trajectory.AppendLine(System.FormattableString.Invariant($"{Time.time-started:F2},{s.name},{s.Behaviour},{s.Motion},{s.transform.position.x:F4},{s.transform.position.y:F4},{s.transform.position.z:F4},{(s.Refuge?s.Refuge.name:"none")}"));}
                // A squirrel counts as settled in BranchLook only within 0.03 m of its refuge's
                // Perch point.
                if (!settledAtPerch && squirrels.All(s => s.Motion == WildlifeMotion.BranchLook && s.Refuge && Vector3.Distance(s.transform.position, s.Refuge.Perch) < .03f))
                {
                    if (squirrels.Select(s => s.Refuge).Distinct().Count() != squirrels.Length) throw new System.InvalidOperationException("Shared exclusive perch");
                    // Deactivating the threats once both squirrels have perched is what lets them
                    // come back down. Descent is then judged in the rest of the loop.
                    settledAtPerch = true; foreach (var t in threatObjects) t.SetActive(false);
                }
                // Success means each squirrel has dropped its refuge and has visited Descend at
                // some point, after both had perched.
                if (settledAtPerch && squirrels.All(s => !s.Refuge && visited[System.Array.IndexOf(squirrels, s)].Contains(WildlifeMotion.Descend))) { returnedAfterLongDelay = true; break; }
                // Progress.txt is rewritten about every 10 real seconds, so a stalled run shows
                // where it stopped.
                if (Time.realtimeSinceStartup - realStarted > 10f)
                {
                    File.WriteAllText(Path.Combine(directory, "Progress.txt"), string.Format("seconds={0:F2} atPerch={1} motions={2}", Time.time - started, settledAtPerch, string.Join(",", squirrels.Select(s => s.Motion))));
                    realStarted = Time.realtimeSinceStartup;
                }
                yield return null;
            }
            // The short wait lets the squirrels settle on the ground before uprightness and
            // NavMesh are checked.
            if (returnedAfterLongDelay) yield return new WaitForSeconds(.75f);
            // A dot product over 0.99 keeps each squirrel within about 8° of upright.
            float minUp = squirrels.Min(s => Vector3.Dot(s.transform.up, Vector3.up));
            for (int i = 0; i < squirrels.Length; i++)
            {
                var p = squirrels[i].transform.position + Vector3.up * .25f;
                cameraObject.transform.position = p + new Vector3(1.6f, .6f, -1.6f); cameraObject.transform.LookAt(p);
                CaptureImage(cameraObject, Path.Combine(directory, "GroundReturn" + i + ".png"));
            }
            var required = new[]{WildlifeMotion.GroundRun,WildlifeMotion.ClimbEnter,WildlifeMotion.ClimbLoop,WildlifeMotion.ClimbExit,WildlifeMotion.BranchMove,WildlifeMotion.BranchLook,WildlifeMotion.BranchSit,WildlifeMotion.Descend};
            bool navigable = squirrels.All(s => NavMesh.SamplePosition(s.transform.position, out _, .15f, NavMesh.AllAreas));
            // Every squirrel must have visited all eight required motions. Moving samples in
            // ClimbEnter and ClimbExit show those phases were not skipped.
            bool pass = settledAtPerch && returnedAfterLongDelay && minUp>.99f && navigable && maxStep < .06f && longestPause < .15f
                && maxTurn < 260f && climbEnterSamples > 0 && climbExitSamples > 0 && visited.All(v => required.All(v.Contains));
            string result = string.Format("SQUIRREL_RUNTIME pass={0} atPerch={1} returned={2} navigable={3} maxStep={4:F5} longestClimbPause={5:F3} maxClimbTurnRate={6:F1} movingEntrySamples={7} movingExitSamples={8} minimumGroundUp={9:F4}\n",
                pass, settledAtPerch, returnedAfterLongDelay, navigable, maxStep, longestPause, maxTurn, climbEnterSamples, climbExitSamples, minUp)
                + string.Join("\n", squirrels.Select((s,i)=>s.name+": "+string.Join(",",visited[i])));
            File.WriteAllText(Path.Combine(directory, "Result.txt"), result);
            File.WriteAllText(Path.Combine(directory, "Trajectories.csv"), trajectory.ToString()); Debug.Log(result);
            // Throwing after the files are written sends the failure through Start, which adds
            // Failure.txt and exits with code 1.
            if (!pass) throw new System.InvalidOperationException(result);
        }
            finally
            {
                // Cleanup runs on pass, on failure and when the coroutine is stopped.
                foreach (var threat in threatObjects) if (threat) Destroy(threat);
                foreach (var threat in playerThreats) if (threat) threat.enabled = true;
                if (cameraObject) Object.Destroy(cameraObject.gameObject);
            }
        }
        private static void CaptureImage(Camera camera, string path)
        {
            // The 24-bit depth buffer lets the render depth-test the scene. RenderTexture.active
            // is saved so it can be restored.
            var target = new RenderTexture(1200, 900, 24); var image = new Texture2D(1200, 900, TextureFormat.RGB24, false); RenderTexture previousTarget = RenderTexture.active;
            // ReadPixels copies from the active render texture, so the target must be made active
            // after Render and before the read.
            try { camera.targetTexture = target; camera.Render(); RenderTexture.active = target; image.ReadPixels(new Rect(0, 0, 1200, 900), 0, 0); image.Apply(); File.WriteAllBytes(path, image.EncodeToPNG()); }
            finally { camera.targetTexture = null; RenderTexture.active = previousTarget; Destroy(target); Destroy(image); }
        }
    }
}
