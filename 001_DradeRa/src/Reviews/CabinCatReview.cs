/*
 * Runs an automated, command-line-triggered playthrough of the cabin cat recovery mission. It
 * checks each step with Require and saves screenshots and a result file to an output folder.
 * Install only acts when the flag is present: it seeds an isolated save where every other mission
 * is complete, then spawns a persistent object carrying this component. Start drives Run through a
 * hand-managed stack of nested enumerators, so any failed check or exception writes Failure.txt
 * and quits with exit code 1. Run reloads the scene several times, and each reload is followed by
 * Prepare, which re-finds the scene objects and freezes normal player and camera control. Private
 * CabinCat fields and MissionTimelineController methods are reached through reflection to skip
 * cooldowns and dialogue.
 */
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.Persistence;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace DradeRa.Reviews
{
public sealed class CabinCatReview:MonoBehaviour
{
/// <summary>
/// The command-line argument right after this flag is read as the output directory.
/// </summary>
const string Argument="-cabinCatReview";
/// <summary>
/// Prepare reassigns these after every scene load, because the previous instances belonged to the
/// scene that was replaced.
/// </summary>
string output; CabinCat cat; Transform player; Camera camera;
/// <summary>
/// The DragonetteRecoveryController whose RecoveryOrder is 6.
/// </summary>
DragonetteRecoveryController fern;
MissionTimelineController timeline;

/// <summary>
/// Throws before logging, so a PASS line is printed only for checks that held; the exception ends
/// the run through the catch in Start.
/// </summary>
static void Require(bool valid,string message)
{
if(!valid)throw new InvalidOperationException(message);
Debug.Log("CAT_REVIEW PASS "+message);
}

[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
static void Install()
{
// Without the flag this returns at once and normal play is untouched.
if(!System.Environment.GetCommandLineArgs().Contains(Argument))return;
DradeRaSave.BeginIsolatedContractTest("CabinCat");
DradeRaSave.ClearKnownProgress();
// The recovery-fed flag is deleted by key on its own, apart from ClearKnownProgress.
SyncedPlayerPrefs.DeleteKey(DradeRaSave.Key("DradeRa.CabinCat.RecoveryFed"));
// Marks every loaded mission except the cat mission complete, leaving only that one to be offered.
foreach(MissionDefinition mission in Resources.LoadAll<MissionDefinition>("Missions"))
if(mission.MissionId!="gale-island-cat")
SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Mission.Complete."+mission.MissionId),1);
// Indices 0 through 6 are each set resident, hatched and fed once on arrival.
for(int i=0;i<7;i++)
{
SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteResidentKeyPrefix+i,1);
SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteHatchedKeyPrefix+i,1);
SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Dragonette.ArrivalFeedCount."+i),1);
}
DradeRaSave.TryAdvanceDragonetteDevelopmentStage(6,DragonetteDevelopmentStage.Young);
SyncedPlayerPrefs.SetInt(DradeRaSave.ColdHearthLitKey,1);
// DontDestroyOnLoad lets the component outlive the LoadSceneAsync calls in Run.
GameObject go=new GameObject("Cabin Cat Review");
DontDestroyOnLoad(go);
go.AddComponent<CabinCatReview>();
}

/// <summary>
/// C# forbids yield return inside a try block that has a catch, so only MoveNext and Current are
/// wrapped. Values are yielded to Unity outside the try.
/// </summary>
IEnumerator Start()
{
string[] args=System.Environment.GetCommandLineArgs();
output=args[Array.IndexOf(args,Argument)+1];
Directory.CreateDirectory(output);
Application.runInBackground=true;
// Nested IEnumerators are pushed and run inline instead of being handed to Unity, so their
// exceptions also reach this catch.
Stack<IEnumerator> stack=new Stack<IEnumerator>();
stack.Push(Run());
bool failed=false;
// Each pass advances the top enumerator once. A finished one is popped, a returned IEnumerator is
// pushed, and anything else (null, a wait or an AsyncOperation) goes to Unity.
while(stack.Count>0)
{
object value=null;bool moved=false;IEnumerator nested;
try{moved=stack.Peek().MoveNext();if(moved)value=stack.Peek().Current;}
catch(Exception exception){Debug.LogException(exception);File.WriteAllText(Path.Combine(output,"Failure.txt"),exception.ToString());failed=true;break;}
if(!moved)stack.Pop();
else if((nested=value as IEnumerator)!=null)stack.Push(nested);
else yield return value;
}
// Exit code 1 means a failure was recorded, and 0 means Run finished.
Application.Quit(failed?1:0);
}

/// <summary>
/// Calls a non-public parameterless instance method of the timeline by name, such as "Hide" or
/// "PrimaryAction".
/// </summary>
void Invoke(string method)
{
typeof(MissionTimelineController).GetMethod(method,System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).Invoke(timeline,null);
}

/// <summary>
/// Polls every frame for up to 60 real seconds, until the main camera, the day-night controller,
/// the gale-island-cat CabinCat and the ShippingOcean scene are all present. It then waits 3 more
/// seconds.
/// </summary>
IEnumerator Prepare()
{
float until=Time.realtimeSinceStartup+60f;
while((Camera.main==null||DradeRa.Atmosphere.FantasyDayNightController.Active==null||
!FindObjectsByType<CabinCat>(FindObjectsSortMode.None).Any(c=>c.RecoveryMissionId=="gale-island-cat")||!SceneManager.GetSceneByName("ShippingOcean").isLoaded)&&
Time.realtimeSinceStartup<until)yield return null;
yield return new WaitForSecondsRealtime(3f);
// Single throws if there are zero or several matching cats, so a timed-out wait fails here.
cat=FindObjectsByType<CabinCat>(FindObjectsSortMode.None).Single(c=>c.RecoveryMissionId=="gale-island-cat");
player=GameObject.FindGameObjectWithTag("Player").transform;
camera=Camera.main;fern=FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None)
.Single(g=>g.RecoveryOrder==6);
// Stops the timeline's coroutines and hides it, then resets timeScale to 1 so scaled waits run at
// normal speed.
timeline=FindFirstObjectByType<MissionTimelineController>();timeline.StopAllCoroutines();Invoke("Hide");Time.timeScale=1;
foreach(WowDragonController controller in player.GetComponents<WowDragonController>())controller.enabled=false;
// The player is disabled and made kinematic, so MovePlayer teleports are not undone by control
// scripts or physics.
Rigidbody body=player.GetComponent<Rigidbody>();if(body)body.isKinematic=true;
// Camera scripts are disabled so they cannot move the camera that Capture positions. The URP
// camera data is kept enabled.
foreach(MonoBehaviour component in camera.GetComponents<MonoBehaviour>())
if(!(component is UniversalAdditionalCameraData))component.enabled=false;
// Detaches the camera while keeping its world pose, so it no longer follows its parent.
camera.transform.SetParent(null,true);camera.fieldOfView=50f;
// A fixed time of day and resolution keep the screenshots comparable from run to run.
DradeRa.Atmosphere.FantasyDayNightController.Active.SetTimeOfDay(11f);
Screen.SetResolution(1280,720,false);
}

void MovePlayer(Vector3 point)
{
player.position=point;
// Pushes the teleport into the physics scene at once, so later raycasts and queries in the same
// frame see the new position.
Physics.SyncTransforms();
}

/// <summary>
/// Places the camera at subject plus offset looking at subject, waits 0.5 scaled seconds, then
/// renders one 1280x720 frame into &lt;name&gt;.png. For example, offset (-3,1.5,-4) from cat+up
/// gives a camera at cat+(-3,2.5,-4).
/// </summary>
IEnumerator Capture(string name,Vector3 subject,Vector3 offset)
{
camera.transform.position=subject+offset;
camera.transform.LookAt(subject);
yield return new WaitForSeconds(.5f);
RenderTexture target=RenderTexture.GetTemporary(1280,720,24,RenderTextureFormat.ARGB32);
Texture2D picture=new Texture2D(1280,720,TextureFormat.RGB24,false);
RenderTexture previousTarget=camera.targetTexture;RenderTexture previousActive=RenderTexture.active;
try
{
camera.targetTexture=target;
camera.Render();
RenderTexture.active=target;
picture.ReadPixels(new Rect(0,0,1280,720),0,0);
picture.Apply();
File.WriteAllBytes(Path.Combine(output,name+".png"),picture.EncodeToPNG());
}
finally
{
camera.targetTexture=previousTarget;RenderTexture.active=previousActive;
Destroy(picture);RenderTexture.ReleaseTemporary(target);
}
yield return null;
}

/// <summary>
/// Waits up to 45 real seconds for Fern to come within 6 units. Fern must then also report
/// IsFollowingPlayer.
/// </summary>
IEnumerator WaitForFern()
{
float deadline=Time.realtimeSinceStartup+45f;
while(Vector3.Distance(fern.transform.position,player.position)>=6f&&Time.realtimeSinceStartup<deadline)yield return null;
Require(fern.IsFollowingPlayer&&Vector3.Distance(fern.transform.position,player.position)<6f,"Fern follows player to destination autonomously");
}

/// <summary>
/// Logs a diagnostic line, requires the real HUD to have selected the cat with an action key, then
/// claims context input for it. Each TryInteract in Run that is meant to succeed comes after this.
/// </summary>
void ClaimCatAction()
{
bool hadSelection=DradeRa.UI.DradeRaplayHud.TryGetSelectedContext(out DradeRa.UI.IGameplayHudSource selectedSource,out DradeRa.UI.GameplayHudPrompt selectedPrompt);
cat.TryGetHudPrompt(out DradeRa.UI.GameplayHudPrompt ownPrompt);
Debug.Log($"CAT_CONTEXT own={ownPrompt.Title}/{ownPrompt.Action}/{ownPrompt.Detail} priority={ownPrompt.Priority} key={ownPrompt.HasActionKey} selectedPriority={selectedPrompt.Priority} stage={CabinCat.SavedStage} fed={CabinCat.RecoveryFed} accepted={MissionTimelineController.IsAccepted("gale-island-cat")} FernFollowing={fern.IsFollowingPlayer} FernDistance={Vector3.Distance(fern.transform.position,player.position)} catDistance={Vector3.Distance(cat.Cat.position,player.position)}");
Require(hadSelection&&selectedSource==cat&&selectedPrompt.HasActionKey,
$"cat action is selected in the real HUD (selected={selectedPrompt.Title}/{selectedPrompt.Action}, raw={DradeRaSave.FishInventory}, cooked={DradeRaSave.CookedFishInventory})");
Require(DradeRa.UI.DradeRaplayHud.TryClaimContextAction(cat),"cat receives exclusive context input");
}

IEnumerator Run()
{
Scene startedScene=SceneManager.GetActiveScene();
// Loads the scene only if it is not already active; later loads in Run are unconditional and serve
// as reload tests.
if(startedScene.name!="CartoonDargonVerySmall")
yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
yield return Prepare();
Require(cat&&cat.Cat,"one authored cabin cat present");
MovePlayer(cat.Cat.position+Vector3.right*3);
// Casts down 2 units from 1 unit above the cat on every layer, ignoring triggers. The hit must lie
// within 0.2 of the cat's height, and it is reused as the paw-contact reference.
Require(Physics.Raycast(cat.Cat.position+Vector3.up,Vector3.down,out RaycastHit ground,2,-1,QueryTriggerInteraction.Ignore)&&Mathf.Abs(ground.point.y-cat.Cat.position.y)<.2f,
"cat starts on dry cabin ground");
Require(!cat.TryInteract(),"unaccepted mission cannot collect cat");
// The cat component is disabled so its own behaviour does not move it during the eye and pose
// checks.
camera.transform.position=cat.Cat.position+new Vector3(1.5f,1,2.2f);camera.transform.LookAt(cat.Cat.position+Vector3.up*.35f);cat.enabled=false;
Animation animation=cat.Cat.GetComponentInChildren<Animation>();
SkinnedMeshRenderer skin=cat.Cat.GetComponentInChildren<SkinnedMeshRenderer>();
Require(skin&&skin.bones.Length>20,"imported feline rig preserved");
DragonetteEyeAnimator eyes=cat.Cat.GetComponent<DragonetteEyeAnimator>();
Require(eyes!=null,"Sunny has expression driver");
// Eye closure must pass 0.98 after 1.1 s and drop below 0.01 within 0.3 s of reopening. Null is
// passed once both captures are taken.
eyes.SetPreviewSleeping(true);
yield return new WaitForSeconds(1.1f);
Require(eyes.Closure>.98f,"Sunny slow blink closes fully");
yield return Capture("Sunny-Eyes-Closed",cat.Cat.position+Vector3.up*.43f,cat.Cat.forward*.8f);
eyes.SetPreviewSleeping(false);
yield return new WaitForSeconds(.3f);
Require(eyes.Closure<.01f,"Sunny eyes reopen");
yield return Capture("Sunny-Eyes-Open",cat.Cat.position+Vector3.up*.43f,cat.Cat.forward*.8f);
eyes.SetPreviewSleeping(null);
// For each clip, forces offscreen animation and bakes the skinned mesh at 0.2 s and again 0.65 s
// later. The lowest late vertex must sit between 1.5 cm below and 2.5 cm above the ground:
// ground+0.01 passes and ground-0.02 fails.
foreach(string pose in new[]{"Watch","Walk","Sniff","Groom"})
{
Require(animation.GetClip(pose)!=null,"animation exists: "+pose);
animation.cullingType=AnimationCullingType.AlwaysAnimate;skin.updateWhenOffscreen=true;animation.Play(pose);
yield return new WaitForSeconds(.2f);Mesh early=new Mesh();skin.BakeMesh(early,false);yield return new WaitForSeconds(.65f);Mesh late=new Mesh();skin.BakeMesh(late,false);
Vector3[] earlyVertices=early.vertices,lateVertices=late.vertices;
float lowest=lateVertices.Min(v=>skin.transform.TransformPoint(v).y);
Require(lowest-ground.point.y<.025f&&lowest-ground.point.y>-.015f,"visible paws touch ground: "+pose);
// Both bakes come from the same skin, so vertex i pairs up. The largest world-space displacement
// must exceed 0.00001 to prove the mesh deforms.
float movement=earlyVertices.Select((p,i)=>skin.transform.TransformVector(p-lateVertices[i]).magnitude).Max();
Debug.Log("CAT_SKIN "+pose+" movement="+movement+" vertices="+earlyVertices.Length+" playing="+animation.IsPlaying(pose)+" time="+animation[pose].time+" scale="+skin.transform.lossyScale);
Require(movement>.00001f,"skinned deformation: "+pose);Destroy(early);Destroy(late);
yield return Capture(pose,cat.Cat.position+Vector3.up*.35f,new Vector3(1,.4f,1.4f));
}
cat.enabled=true;
// Re-enables the cat and gives it up to 35 real seconds to get more than 0.7 units from where it
// started.
Vector3 start=cat.Cat.position;float end=Time.realtimeSinceStartup+35;
while(Vector3.Distance(start,cat.Cat.position)<.7f&&Time.realtimeSinceStartup<end)yield return null;
Require(Vector3.Distance(start,cat.Cat.position)>.7f,"cat autonomously patrols cabin");
yield return Capture("Cabin",cat.Cat.position+Vector3.up*1.5f,new Vector3(15,6,12));

// PrimaryAction is invoked as though the player confirmed the briefing that OfferMission opened.
timeline.OfferMission("gale-island-cat");Invoke("PrimaryAction");
Require(MissionTimelineController.IsAccepted("gale-island-cat"),"normal briefing accepts mission");
MovePlayer(cat.Cat.position+Vector3.right*2);
Require(!fern.IsFollowingPlayer,"Fern can remain at Haven during the recovery");
Require(fern.TrySelectFromHud(),"companion menu invites Fern");
yield return WaitForFern();
Require(CabinCat.TryGetCompassTarget(out Transform target,out _)&&target==cat.Cat,"compass points to cabin cat");
MovePlayer(cat.Cat.position+Vector3.right*2);
ClaimCatAction();
// The greeting moves the saved stage to 1, and an immediate second interaction is refused.
Require(cat.TryInteract()&&CabinCat.SavedStage==1,"greet Sunny");
Require(!cat.TryInteract(),"greeting gives cat time to settle");
yield return new WaitForSeconds(3.2f);
yield return WaitForFern();
MovePlayer(cat.Cat.position+Vector3.right*2);
Require(!cat.TryInteract()&&CabinCat.SavedStage==1,"cannot carry Sunny without a fish");
// Grants one cooked fish straight through prefs. One frame passes before the prompt is claimed.
SyncedPlayerPrefs.SetInt(DradeRaSave.CookedFishInventoryKey,1);
yield return null;
MovePlayer(cat.Cat.position+Vector3.right*2);
ClaimCatAction();
Require(cat.TryInteract()&&CabinCat.RecoveryFed&&CabinCat.SavedStage==1&&DradeRaSave.CookedFishInventory==0,
"recovery accepts and consumes one cooked fish");
Require(!cat.TryInteract(),"repeat feeding is blocked during meal");
// Clearing the fed flag and the private readyAt lets the same recovery meal be tested again with a
// raw fish.
SyncedPlayerPrefs.DeleteKey(DradeRaSave.Key("DradeRa.CabinCat.RecoveryFed"));
SetCatField("readyAt",0f);DradeRaSave.AddFish(1);
yield return null;
MovePlayer(cat.Cat.position+Vector3.right*2);
ClaimCatAction();
int fishBeforeRecoveryFeed=DradeRaSave.FishInventory;
Require(cat.TryInteract()&&CabinCat.RecoveryFed&&CabinCat.SavedStage==1&&DradeRaSave.FishInventory==fishBeforeRecoveryFeed-1,
"feeding consumes one fish and leaves Sunny grounded");
// Eight seconds pass before a contentment voice is expected.
Require(!cat.TryInteract(),"cannot carry while Sunny is eating");yield return new WaitForSeconds(8);
Require(cat.VoiceCount(CatVoiceNeed.Contentment)>0,"recovery meal gives contentment despite the preceding greeting or hunger call");
yield return WaitForFern();MovePlayer(cat.Cat.position+Vector3.right*2);
Debug.Log("CAT_PICKUP distances cat="+Vector3.Distance(cat.Cat.position,player.position)+" Fern="+Vector3.Distance(fern.transform.position,player.position)+" stage="+CabinCat.SavedStage);
ClaimCatAction();
// Stage 2 is carrying, and finishing must be refused until the player is at Haven.
Require(cat.TryInteract()&&CabinCat.SavedStage==2,"carry Sunny");
yield return null;Require(!cat.TryInteract(),"cannot complete away from Haven");
Debug.Log("CAT_CARRY player="+player.position+" cat="+cat.Cat.position);
// The cat root must be 0.45 to 2.1 units above the player root.
Require(cat.Cat.position.y>player.position.y+.45f&&cat.Cat.position.y<player.position.y+2.1f,
"cat root is above the torso base (visual clearance checked in captures)");
yield return Capture("Carrying",player.position+Vector3.up*1.2f,player.right*2.5f-player.forward*.5f+Vector3.up*.7f);
// For each action, takes a clip named exactly like it or containing "_Action_", and throws if none
// exists.
Animator animator=player.GetComponentsInChildren<Animator>().First(a=>a.isActiveAndEnabled);
foreach(string action in new[]{"Idle","Walk","Run","Fly","Swim"})
{
AnimationClip clip=animator.runtimeAnimatorController.animationClips.FirstOrDefault(c=>
c.name.Equals(action,StringComparison.OrdinalIgnoreCase)||c.name.IndexOf("_"+action+"_",StringComparison.OrdinalIgnoreCase)>=0);
if(!clip)throw new InvalidOperationException("Carry review clip missing: "+action);
// The Animator is disabled so it does not overwrite the poses SampleAnimation sets. Nine frames
// cover the clip from 0 to its full length, and frames 2 and 6, at 25% and 75%, are captured.
animator.enabled=false;
for(int frame=0;frame<=8;frame++)
{
clip.SampleAnimation(animator.gameObject,clip.length*frame/8);
yield return null;
if(frame==2||frame==6)
yield return Capture("Back-"+action+frame,player.position+Vector3.up*1.1f,player.right*2.5f-player.forward*.5f+Vector3.up*.7f);
}
animator.enabled=true;
}

// Runs only if a gaze animator exists. It points the gaze 1.5 and then 12 units ahead of the "Gaze
// Reference" transform, capturing each after one second.
DragonetteGazeAnimator focus=player.GetComponentInChildren<DragonetteGazeAnimator>();
if(focus)
{
Transform reference=focus.GetComponentsInChildren<Transform>().First(t=>t.name=="Gaze Reference");
foreach(float distance in new[]{1.5f,12})
{
focus.SetPreviewTarget(reference.position+reference.forward*distance);
yield return new WaitForSeconds(1);
yield return Capture("Midnight-Focus-"+distance,reference.position,reference.forward*.7f);
}
focus.SetPreviewTarget(null);
}

// Reloading while carrying must keep stage 2 and leave exactly one mission cat.
yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");yield return Prepare();
Require(CabinCat.SavedStage==2&&FindObjectsByType<CabinCat>(FindObjectsSortMode.None).Count(c=>c.RecoveryMissionId=="gale-island-cat")==1,
"reload restores one carried Sunny");
Require(Vector3.Distance(cat.Cat.position,player.position)<5,"restored cat follows carrier");
// Fern is invited again only if the reload left it not following.
if(!fern.IsFollowingPlayer)
Require(fern.TrySelectFromHud(),"Fern rejoins after reload");
MovePlayer(cat.HavenPosition+Vector3.right*2);
yield return WaitForFern();ClaimCatAction();
// Interacting at Haven must set IsHome and complete the mission.
Require(cat.TryInteract()&&CabinCat.IsHome&&MissionTimelineController.IsComplete("gale-island-cat"),"welcome at Haven completes mission");
Invoke("Hide");yield return Capture("Home",cat.Cat.position+Vector3.up,new Vector3(-3,1.5f,-4));

yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");yield return Prepare();
Require(CabinCat.IsHome&&MissionTimelineController.IsComplete("gale-island-cat"),"home and completion survive reload");
Require(Vector3.Distance(cat.Cat.position,cat.HavenPosition)<30,"home Sunny stays within camp after reload");
yield return ReviewHomeLife();
yield return ReviewVoices();
// Clears all progress and checks that stage, acceptance and saved hunger are gone. Result.txt is
// written only if every earlier Require passed.
cat.enabled=false;DradeRaSave.ClearKnownProgress();
SyncedPlayerPrefs.DeleteKey(DradeRaSave.Key("DradeRa.CabinCat.RecoveryFed"));
Require(CabinCat.SavedStage==0&&!MissionTimelineController.IsAccepted("gale-island-cat"),"new game clears cat rescue state");
Require(!SyncedPlayerPrefs.HasKey(DradeRaSave.Key("DradeRa.CabinCat.HungerSeconds")),"new game clears Sunny hunger");
File.WriteAllText(Path.Combine(output,"Result.txt"),"PASS: rigged feline animations, dry cabin patrol, mission acceptance, Fern mission ownership and optional travel, greet/one-fish-feed/settle/carry/home, raw and cooked recovery meals, empty-inventory and repeat-click guards, save reload while carrying and at home, following Midnight/Fern, hunger/meow, one-fish feeding and persistence, reset. Test uses controlled player repositioning, not a manual ocean crossing.");
}

/// <summary>
/// For each CatVoiceNeed value, waits 8 s and zeroes the shared cooldown plus that need's slot in
/// the private nextVoice array. One TryVoice must then succeed and a second must be refused.
/// </summary>
IEnumerator ReviewVoices()
{
MovePlayer(cat.Cat.position+Vector3.right*2);
cat.enabled=false;
HashSet<AudioClip> clips=new HashSet<AudioClip>();
try
{
foreach(CatVoiceNeed need in Enum.GetValues(typeof(CatVoiceNeed)))
{
yield return new WaitForSeconds(8f);
SetCatField("nextAnyVoice",0f);
((float[])typeof(CabinCat).GetField("nextVoice",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).GetValue(cat))[(int)need]=0;
int count=cat.VoiceCount(need);
Require(cat.TryVoice(need),"plays voice for "+need);
Require(cat.LastVoiceNeed==need&&cat.VoiceCount(need)==count+1,"records need-specific playback "+need);
// The clip must be named after the need, and HashSet.Add returns false on a repeat, so no two
// needs may share a recording.
Require(cat.VoiceSource.clip.name==need.ToString()&&clips.Add(cat.VoiceSource.clip),"distinct recording for "+need);
Require(cat.VoiceSource.isPlaying&&cat.VoiceSource.spatialBlend==1&&!cat.VoiceSource.loop,"audible spatial one-shot "+need);
Require(!cat.TryVoice(need),"repeat call spacing "+need);
}
}
finally
{
cat.enabled=true;
}
Debug.Log("CAT_VOICES PASS seven distinct spatial recordings with need routing and spacing");
}

/// <summary>
/// Writes a non-public instance field by reflection. The value must match the field's type, which
/// is why float literals such as 0f are passed.
/// </summary>
void SetCatField(string name,object value)
{
typeof(CabinCat).GetField(name,System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)
.SetValue(cat,value);
}

IEnumerator ReviewHomeLife()
{
// Zeroing hunger and the meow cooldown with an empty inventory makes the cat hungry at once. After
// 8 s it must target the player and have closed more than 1 unit of distance.
cat.Cat.position=cat.HavenPosition;
MovePlayer(cat.HavenPosition+Vector3.left*5);
SetCatField("hungerSeconds",0f);
SetCatField("nextMeow",0f);
SyncedPlayerPrefs.SetInt(DradeRaSave.FishInventoryKey,0);
SyncedPlayerPrefs.SetInt(DradeRaSave.CookedFishInventoryKey,0);
Vector3 start=cat.Cat.position;float distance=Vector3.Distance(start,player.position);
yield return new WaitForSeconds(8f);
Require(cat.HomeFollowTarget==player,"hungry Sunny follows Midnight at Haven");
Require(Vector3.Distance(cat.Cat.position,player.position)<distance-1f,"Sunny walks toward Midnight over dry ground");
Require(cat.VoiceCount(CatVoiceNeed.Hunger)>0,"hungry Sunny gives her food-specific meow");
Require(!cat.TryInteract()&&cat.IsHungry,"empty inventory cannot feed or clear hunger");
// Two raw fish are granted. One feeding must remove exactly one, and a repeat click must leave the
// count unchanged.
MovePlayer(cat.Cat.position+Vector3.right*2);DradeRaSave.AddFish(2);yield return null;MovePlayer(cat.Cat.position+Vector3.right*2);
ClaimCatAction();
int fishBefore=DradeRaSave.FishInventory;
Require(cat.TryInteract()&&!cat.IsHungry&&DradeRaSave.FishInventory==fishBefore-1,
"feed action consumes exactly one raw fish");
Require(!cat.TryInteract()&&DradeRaSave.FishInventory==fishBefore-1,
"repeat click cannot consume a second fish");
yield return Capture("Sunny-Fed",cat.Cat.position+Vector3.up*.5f,new Vector3(-1.8f,.6f,2));
yield return new WaitForSeconds(8);
Require(cat.VoiceCount(CatVoiceNeed.Contentment)>0,"home meal gives a spaced contentment call");
// After reload, hunger time must fall within (remaining-10, remaining+1]: with 300 recorded, 291
// passes and 302 fails.
float remaining=cat.HungerSeconds;
yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");yield return Prepare();
Require(!cat.IsHungry&&cat.HungerSeconds>remaining-10f&&cat.HungerSeconds<=remaining+1f,"fed timer survives reload without offline catch-up");
cat.Cat.position=cat.HavenPosition;
// Fern is frozen 5 units from Haven and the player is lifted 20 units up. Zeroing nextHomeChoice
// and homePauseUntil makes the cat choose a target right away.
fern.enabled=false;fern.transform.position=cat.HavenPosition+Vector3.left*5;
MovePlayer(cat.HavenPosition+Vector3.up*20);
SetCatField("nextHomeChoice",0f);
SetCatField("homePauseUntil",0f);
start=cat.Cat.position;distance=Vector3.Distance(start,fern.transform.position);
Physics.SyncTransforms();
yield return new WaitForSeconds(8f);
Require(cat.HomeFollowTarget==fern.transform,"Sunny chooses Fern when Midnight is airborne");
Require(Vector3.Distance(cat.Cat.position,fern.transform.position)<distance-1f,"Sunny walks toward Fern");
yield return Capture("Sunny-Follows-Fern",cat.Cat.position+Vector3.up,new Vector3(-4,2,-5));
// Moving Fern 70 units away must clear the follow target within a second, while the cat stays
// within 30 units of Haven.
fern.transform.position=cat.HavenPosition+Vector3.right*70f;
SetCatField("nextHomeChoice",0f);yield return new WaitForSeconds(1f);
Require(!cat.HomeFollowTarget,"Sunny stops following when family leave dry Haven");
Require(Vector3.Distance(cat.Cat.position,cat.HavenPosition)<30f,"Sunny remains in camp");
// Hunger is zeroed before the reload so the hungry state must survive it. The cooked-fish feed
// waits until the timeline stops blocking context input.
fern.enabled=true;SetCatField("hungerSeconds",0f);yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");yield return Prepare();
Require(cat.IsHungry,"hungry state survives reload");
yield return new WaitUntil(()=>!MissionTimelineController.BlocksContextInput);
MovePlayer(cat.Cat.position+Vector3.right*2);
SyncedPlayerPrefs.SetInt(DradeRaSave.FishInventoryKey,0);
SyncedPlayerPrefs.SetInt(DradeRaSave.CookedFishInventoryKey,1);
yield return null;MovePlayer(cat.Cat.position+Vector3.right*2);
ClaimCatAction();
Require(cat.TryInteract()&&DradeRaSave.CookedFishInventory==0&&!cat.IsHungry,"Sunny accepts one cooked fish when raw fish are unavailable");
}
}
}
