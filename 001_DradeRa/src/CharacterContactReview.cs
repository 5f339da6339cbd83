/*
 * Runs a scripted play-mode check of character contact when started with the
 * -characterContactReview flag and an output directory. Bootstrap, before the first scene loads,
 * seeds an isolated save in which every mission is complete, seven dragonettes are resident and
 * hatched and the cat and recovery stages are 3, then creates a persistent object holding this
 * component. Start steps through Run, writing any exception to Failure.txt and quitting with exit
 * code 1, otherwise 0. Run loads the scene, switches off the characters' own behaviour, then
 * checks stage capsule fitting, a dragonette walking into the player, player travel into the
 * dragonette, overlapping cats separating at their height, and exclusion of a carried cat, ending
 * with a screenshot and Result.txt.
 */
using System;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Collections;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.Persistence;
using UnityEngine;
using UnityEngine.SceneManagement;

public sealed class CharacterContactReview : MonoBehaviour {
    const string Flag="-characterContactReview";
    /// <summary>
    /// Binding flags for reaching the private walking method through reflection.
    /// </summary>
    const BindingFlags Private=BindingFlags.Instance|BindingFlags.NonPublic;
    string output;
    /// <summary>
    /// Without the flag nothing happens; a flag that is the last argument throws. With
    /// "-characterContactReview out" the output becomes the full path of "out".
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)] static void Bootstrap(){string[] args=Environment.GetCommandLineArgs();int i=Array.IndexOf(args,Flag);if(i<0)return;if(i+1>=args.Length)throw new ArgumentException("Contact review output required.");DradeRaSave.BeginIsolatedContractTest("CharacterContactReview");DradeRaSave.ClearKnownProgress();foreach(var mission in Resources.LoadAll<MissionDefinition>("Missions"))SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Mission.Complete."+mission.MissionId),1);for(int r=0;r<7;r++){SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteResidentKeyPrefix+r,1);SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteHatchedKeyPrefix+r,1);SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Dragonette.ArrivalFeedCount."+r),1);}SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.CabinCat.Stage"),3);SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.MoonlightRecovery.Stage"),3);var root=new GameObject("Character Contact Review");DontDestroyOnLoad(root);root.AddComponent<CharacterContactReview>().output=Path.GetFullPath(args[i+1]);}
    /// <summary>
    /// Run is advanced by hand because C# forbids yield return inside a try with a catch;
    /// runInBackground keeps the check going without window focus.
    /// </summary>
    IEnumerator Start(){ Application.runInBackground=true;Directory.CreateDirectory(output);var run=Run();bool failed=false;while(true){ object current;try{if(!run.MoveNext())break;current=run.Current;}catch(Exception e){failed=true;File.WriteAllText(Path.Combine(output,"Failure.txt"),e.ToString());Debug.LogException(e);break;}yield return current;}Application.Quit(failed?1:0);}    
    /// <summary>
    /// A failed condition throws and ends the run through Start; a passing one logs a marker line.
    /// </summary>
    static void Require(bool condition,string message){if(!condition)throw new InvalidOperationException(message);Debug.Log("CHARACTER_CONTACT_REVIEW PASS "+message);}
    /// <summary>
    /// Zeroed velocity and a kinematic body stop physics from moving the character away;
    /// SyncTransforms lets colliders see the new pose at once.
    /// </summary>
    static void Move(Transform actor,Vector3 point){var body=actor.GetComponent<Rigidbody>();if(body){body.linearVelocity=Vector3.zero;body.isKinematic=true;body.position=point;}actor.position=point;Physics.SyncTransforms();}
    IEnumerator Run() {
        yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
        // Two real seconds let the loaded scene settle before counting characters.
        yield return new WaitForSecondsRealtime(2f);
        var player = FindFirstObjectByType<WowDragonController>();
        var dragons = FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None);
        var cats = FindObjectsByType<CabinCat>(FindObjectsSortMode.None);
        Require(player && dragons.Length == 7 && cats.Length == 2, "eight dragons and two cats installed");
        var bodySet = FindObjectsByType<CharacterBodyContact>(FindObjectsSortMode.None);
        Require(bodySet.Length == 10, "all ten named characters own body contact capsules");
        // Controllers, followers, cats and contacts are disabled so only the check's own calls
        // move anything; Shape still works on disabled contacts.
        player.enabled = false;
        foreach (var dragon in dragons) { dragon.enabled = false; var follower=dragon.GetComponent<FollowMyLeader>(); if(follower) follower.enabled=false; }
        foreach (var cat in cats) cat.enabled = false;
        foreach (var bodyContact in bodySet) bodyContact.enabled = false;
        var gale = dragons.Single(r => r.RecoveryOrder == 0);
        var playerContact = player.GetComponent<CharacterBodyContact>();
        var galeContact = gale.GetComponent<CharacterBodyContact>();
        Require(playerContact && galeContact, "player and Gale contact installed on actual roots");
        var galeVisuals = gale.GetComponent<DragonetteLifeStageVisuals>();
        // For every development stage, the shape's bottom must sit within 1 mm of the root, and
        // its height within 20% of ReviewHeight: a 0.5 review height accepts 0.4 to 0.6.
        foreach (DragonetteDevelopmentStage stage in Enum.GetValues(typeof(DragonetteDevelopmentStage))) {
            galeVisuals.Apply(stage);
            galeContact.Shape(out Vector3 shapedCenter, out float shapedRadius, out float shapedHalf);
            Require(shapedRadius > .08f && shapedHalf > .15f && Mathf.Abs((shapedCenter.y - shapedHalf) - gale.transform.position.y) < .001f,
                "Gale body fits native stage and root ground plane: " + stage);
            Physics.SyncTransforms();
            float reviewHeight = DradeRa.CharacterReview.MidnightMovementPilot.ReviewHeight(stage);
            Require(Mathf.Abs(shapedHalf * 2f - reviewHeight) <= reviewHeight * .2f,
                "body fit matches the accepted gameplay stage height rather than raw FBX bounds: " + stage);
            var bounds = gale.GetComponent<CapsuleCollider>().bounds;
            Require(bounds.size.y > .3f, "real stage collider resized: " + stage);
        }
        // Restores the stage the save selects after stepping through the others.
        galeVisuals.ApplyCurrentStage();
        var origin = player.transform.position;
        playerContact.enabled = true; galeContact.enabled = true;
        playerContact.Shape(out _,out float playerRadius,out _);
        galeContact.Shape(out _,out float galeRadius,out _);
        // Same contact distance ResolveStep requires, with its 0.025 padding.
        float contact = playerRadius + galeRadius + .025f;
        Move(gale.transform, origin + Vector3.left * (contact + 1.2f)); Move(player.transform, origin);
        var start = gale.transform.position;
        var walk = typeof(DragonetteRecoveryController).GetMethod("MoveResidentTowards", Private);
        float deadline = Time.realtimeSinceStartup + 12f;
        // Calls the private MoveResidentTowards every frame for 12 real seconds toward a point 2 m
        // right of the player, so the walk must stop at the player's body.
        while (Time.realtimeSinceStartup < deadline) { walk.Invoke(gale, new object[]{ origin + Vector3.right * 2f, 1f}); yield return null; }
        float walked = Vector3.ProjectOnPlane(gale.transform.position - start, Vector3.up).magnitude;
        galeContact.Shape(out Vector3 galeCenter,out _,out _);
        playerContact.Shape(out Vector3 actualPlayerCenter,out playerRadius,out _);
        float distance = Vector3.ProjectOnPlane(galeCenter - actualPlayerCenter,Vector3.up).magnitude;
        Require(walked > .3f, "Gale actually walked toward player on shipping ground");
        // Allows 2 cm of tolerance below touching radii.
        Require(distance >= playerRadius + galeRadius - .02f, "Gale resident walking stops outside player body");
        Vector3 pathToPlayer=Vector3.ProjectOnPlane(galeCenter - actualPlayerCenter,Vector3.up);
        Vector3 direction=pathToPlayer.normalized;
        // Aims the player 2 m past the dragonette so an unblocked move would cross it.
        Vector3 rawTarget = player.transform.position + direction * (distance + 2f);
        Vector3 solved = CharacterCollisionPolicy.ResolveStep(player.transform, player.transform.position, rawTarget);
        Debug.Log($"CONTACT_PATH player={actualPlayerCenter} gale={galeCenter} radii={playerRadius}/{galeRadius} gap={distance} solved={solved} origin={player.transform.position}");
        // Progress toward the dragonette may not exceed the remaining gap plus 5 cm.
        Require(Vector3.Dot(solved - player.transform.position, direction) <= Mathf.Max(0,distance-playerRadius-galeRadius)+.05f, "player travel cannot cross actual Gale capsule");
        playerContact.enabled = false; galeContact.enabled = false;
        var firstCat = cats[0].Cat; var secondCat = cats[1].Cat;
        var firstContact = firstCat.GetComponent<CharacterBodyContact>();
        var secondContact = secondCat.GetComponent<CharacterBodyContact>();
        firstContact.enabled=true; secondContact.enabled=true;
        // Both cats start at the same point; 1.5 real seconds of their LateUpdate recovery must
        // pull them apart.
        Move(firstCat, origin); Move(secondCat, origin);
        yield return new WaitForSecondsRealtime(1.5f);
        firstContact.Shape(out Vector3 firstShapedCenter,out float firstRadius,out _);
        secondContact.Shape(out Vector3 secondShapedCenter,out float secondRadius,out _);
        pathToPlayer=Vector3.ProjectOnPlane(firstShapedCenter-secondShapedCenter,Vector3.up);
        Require(pathToPlayer.magnitude>=firstRadius+secondRadius-.02f, $"two idle cats separate from a restored overlap: a={firstShapedCenter} b={secondShapedCenter} radii={firstRadius}/{secondRadius} firstRoot={firstCat.position} secondRoot={secondCat.position} firstContactRoot={firstContact.Root.position} secondContactRoot={secondContact.Root.position}");
        Require(Mathf.Abs(firstCat.position.y - origin.y) < .001f && Mathf.Abs(secondCat.position.y - origin.y) < .001f, "contact does not lift cats into climbable stacks");
        var carried = cats.Single(c => c.RecoveryMissionId == "gale-island-cat");
        // Stage 2 is set before expecting the chosen cat's Participates to be false; stage 3 is
        // restored afterwards.
        SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.CabinCat.Stage"), 2);
        Require(!carried.Cat.GetComponent<CharacterBodyContact>().Participates, "carried cat body is excluded");
        SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.CabinCat.Stage"), 3);
        // Player and dragonette move out of the camera's view before the screenshot.
        Move(player.transform, origin + Vector3.left * 6f); Move(gale.transform, origin + Vector3.left * 9f);
        var camera = Camera.main; camera.transform.position = origin + new Vector3(2, 1.7f, 3); camera.transform.LookAt(origin + Vector3.up * .3f);
        // Capture waits for the end of the frame so the rendered image is complete.
        yield return new WaitForEndOfFrame();
        ScreenCapture.CaptureScreenshot(Path.Combine(output, "Separated-Cats.png"));
        // A half-second real pause follows the capture request before Result.txt is written and
        // Start quits.
        yield return new WaitForSecondsRealtime(.5f);
        File.WriteAllText(Path.Combine(output, "Result.txt"), "PASS all ten named character capsules; actual Gale walking and player travel blocked; idle cats separate without stacking; carried cat exclusion. Controlled positions and isolated progress; not ordinary-input acceptance.\n");
    }
}
