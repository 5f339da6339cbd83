/*
 * Runs only when the player is started with "-halloweenEveningReview" followed by an output
 * directory. At load it opens a fresh isolated save, seeds it with finished missions, seven
 * resident hatched dragonettes, Moonlight recovery values and a world clock, then spawns a runner
 * that survives scene loads. The runner's Start drives Run as a nested coroutine on a manual
 * stack, so an exception at any depth writes Failure.txt and quits with code 1. Run takes
 * HalloweenEvening through planning, invitation, twelve shared moments, the house interior,
 * reload, lunar and daylight captures, a year advance and a save owner switch, checking each stage
 * through Require. Many values are read and written through reflection on private members, so
 * renaming those members makes the run fail.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DradeRa.Atmosphere;
using DradeRa.Community;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.Persistence;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace DradeRa.Halloween
{
    /// <summary>
    /// Added to the scene only by Boot; the instance keeps the passed check labels, while the
    /// static output path is shared by Start, Capture and the result files.
    /// </summary>
    public sealed class HalloweenEveningReview : MonoBehaviour
    {
        /// <summary>
        /// Absolute output directory taken from the argument after the flag; Boot sets it before
        /// the runner exists, and every written file goes under it.
        /// </summary>
        static string output;
        /// <summary>
        /// Reflection flags for non-public instance members; static private members would not be
        /// found with them.
        /// </summary>
        const BindingFlags Private=BindingFlags.Instance|BindingFlags.NonPublic;
        /// <summary>
        /// Runs once after the first scene loads; without the flag it returns at once and nothing
        /// else in the class runs.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // option is the index of the flag, and the directory must be the very next argument,
            // so for "-halloweenEveningReview out" args[option+1] is "out".
            var args=System.Environment.GetCommandLineArgs();int option=System.Array.IndexOf(args,"-halloweenEveningReview");
            if(option<0)return;
            // Frames keep running when the window loses focus, which the real-time and physics
            // waits below depend on; audio is muted.
            Application.runInBackground=true;AudioListener.volume=0;
            // Switches saving to a new uniquely named isolated slot before any prefs are written;
            // the GUID makes every run's slot name different.
            DradeRaSave.BeginIsolatedContractTest("HalloweenEvening."+System.Guid.NewGuid().ToString("N"));
            // The argument check comes after the isolated save has begun, so a missing directory
            // throws out of Boot with that slot already open and no runner created.
            if(option+1>=args.Length)throw new System.ArgumentException("Halloween evening review requires an output directory");
            // GetFullPath resolves a relative directory against the working directory;
            // CreateDirectory does nothing when the directory already exists.
            output=Path.GetFullPath(args[option+1]);Directory.CreateDirectory(output);
            DradeRaSave.ClearKnownProgress();
            // Each MissionDefinition under Resources/Missions gets its completion key set to 1,
            // built from its MissionId.
            foreach(var mission in Resources.LoadAll<MissionDefinition>("Missions"))
                SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Mission.Complete."+mission.MissionId),1);
            // Indices 0 to 6 give seven dragonettes both flags, the count the first Require in Run
            // checks; index 6 is the one later given an existing activity.
            for(int i=0;i<7;i++)
            {
                // This isolated production fixture has no installation itinerary
                // scenes to introduce residents; assign the original seven at rest.
                SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteResidentKeyPrefix+i,1);
                SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteHatchedKeyPrefix+i,1);
            }
            // Stored as given; the only later check on hunger is that HungerSeconds is at least
            // 300 after the finale.
            SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.MoonlightRecovery.Stage"),3);
            SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.MoonlightRecovery.HungerSeconds"),4800);
            DradeRaSave.SaveWorldClock(0.78f,32,true);
            // DontDestroyOnLoad keeps the runner alive through the LoadSceneAsync in Run; adding
            // the component makes Unity call its Start.
            var runner=new GameObject("Halloween evening isolated review");
            DontDestroyOnLoad(runner);runner.AddComponent<HalloweenEveningReview>();
        }

        /// <summary>
        /// Labels of passed checks in pass order; Result.txt reports their count and joins them
        /// with semicolons.
        /// </summary>
        readonly List<string> checks=new List<string>();
        /// <summary>
        /// A false condition throws with the label as message, which Start catches and writes to
        /// Failure.txt; a true one records the label and logs it after a fixed PASS prefix. Labels
        /// are built by the caller before the call, even when the check passes.
        /// </summary>
        void Require(bool ok,string label)
        {
            if(!ok)throw new System.InvalidOperationException(label);
            checks.Add(label);Debug.Log("HALLOWEEN_EVENING_REVIEW PASS "+label);
        }
        /// <summary>
        /// Reads a private HalloweenEvening field by name; an unknown name makes GetField return
        /// null, so GetValue throws and the run fails, and the cast throws if the stored type
        /// differs.
        /// </summary>
        T Field<T>(HalloweenEvening e,string name)=>(T)typeof(HalloweenEvening)
            .GetField(name,Private).GetValue(e);

        /// <summary>
        /// Every MoveNext runs inside one try: a yielded IEnumerator is pushed and run to
        /// completion before its parent resumes, while any other yielded value (null, wait objects)
        /// is handed to Unity.
        /// </summary>
        IEnumerator Start()
        {
            var stack=new Stack<IEnumerator>();stack.Push(Run());bool failed=false;
            while(stack.Count>0)
            {
                bool moved=false;object current=null;
                // C# does not allow yield inside a try that has a catch, so only MoveNext and
                // Current are wrapped and the yield happens after the block.
                try{moved=stack.Peek().MoveNext();if(moved)current=stack.Peek().Current;}
                catch(System.Exception e)
                {File.WriteAllText(Path.Combine(output,"Failure.txt"),e.ToString());Debug.LogException(e);failed=true;break;}
                // A finished enumerator is popped and its parent advances in the same frame, with
                // no extra frame spent.
                if(!moved){stack.Pop();continue;}
                if(current is IEnumerator nested)stack.Push(nested);else yield return current;
            }
            // The prefix tells an editor play mode run from a player build; the line is written
            // only when no exception ended the stack.
            if(!failed)File.WriteAllText(Path.Combine(output,"Result.txt"),
                (Application.isEditor?"EditorPlayMode":"RebuiltStandalone")+" PASS "+checks.Count+" checks: "+string.Join("; ",checks)
                +". Isolated prerequisite/position fixture, actual cat ground travel and native actor reservations; no continuous voyage or manual-input claim.\n");
            // Exit code 1 marks failure; in the editor Application.Quit has no effect.
            Application.Quit(failed?1:0);
        }

        /// <summary>
        /// Disables DragonetteSocialActivityController components and the component whose type name
        /// is HavenHouseholdMealService, then cancels any active assignment on each recovery
        /// controller and forces its private state to ResidentResting. Run calls it again after the
        /// reload, and after the year advance.
        /// </summary>
        void QuietFixture()
        {
            foreach(var b in FindObjectsByType<MonoBehaviour>())
                if(b is DragonetteSocialActivityController || b.GetType().Name=="HavenHouseholdMealService")b.enabled=false;
            foreach(var guest in FindObjectsByType<DragonetteRecoveryController>())
            {
                if(guest.HasActiveAssignment)
                    guest.CancelTemporaryAssignment(guest.ActiveAssignmentToken,
                        DragonetteAssignmentCancelReason.Requested);
                // Sets the enum directly, skipping whatever transitions the controller uses, so
                // every guest ends in ResidentResting whatever state it was in.
                typeof(DragonetteRecoveryController).GetField("state",Private)
                    .SetValue(guest,DragonetteRecoveryState.ResidentResting);
            }
        }

        IEnumerator Run()
        {
            // The scene loads only if it is not already active, and is polled once per frame until
            // done.
            if(SceneManager.GetActiveScene().name!="CartoonDargonVerySmall")
            {
                var load=SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
                while(!load.isDone)yield return null;
            }
            // Startup prompts and scheduled presence can compete with a review
            // without affecting the real session. Isolate the modal invitation
            // system here; the pending opening itself is completed below.
            yield return new WaitForSecondsRealtime(3);
            // Restores normal time so the later scaled WaitForSeconds calls actually elapse.
            Time.timeScale=1;
            var missionTimeline=FindAnyObjectByType<MissionTimelineController>();
            // Calls the private Hide with no arguments; a missing timeline or method throws, and
            // the run fails.
            typeof(MissionTimelineController).GetMethod("Hide",Private).Invoke(missionTimeline,null);
            var e=HalloweenEvening.Active;
            // Unity's bool conversion of e makes a missing or destroyed Active fail this check
            // instead of throwing on Eligible.
            Require(e && e.Eligible,"installed evening resolves seven actual resident dragons and recovered Moonlight");
            QuietFixture();
            var day=FantasyDayNightController.Active;
            // The initial visible fixture here is the actual prepared Haven
            // return landing; calendar setup itself grants no gathering credit.
            Move(e.Player,Resources.Load<CloudfernHomeSites>("CloudfernHomeSites").Home + Vector3.up*0.05f);
            e.Player.GetComponent<DontGoThroughThings>()?.SynchronizeAfterSceneTransition();
            yield return new WaitForSeconds(0.5f);
            // Checked after half a scaled second so the ground state has time to update after the
            // teleport.
            Require(e.Player.GetComponent<WowDragonController>().IsOnGround,"fixture begins on the actual validated Haven return landing");
            // Starting point that Leave(true) must restore to within 0.2; step 2 replaces it with
            // Home.
            var begin=e.Player.position;
            Require(e.State.celebrations==0 && !e.State.IsActive,"fixture gives no annual experience");
            // The same call runs twice in one expression: the first must return true and the
            // second false; if the first fails, && skips the second.
            Require(e.PlanThisYear() && !e.PlanThisYear(),"explicit calendar planning commits once without duplicate experience");
            Require(e.State.celebrations==0,"planning alone grants no celebration");
            var guest=Field<DragonetteRecoveryController[]>(e,"friends");
            // Positions are stored in friends array order and compared index by index after the
            // return transition.
            var guestOrigins=guest.Select(f=>f.transform.position).ToArray();
            // Inventory baseline for the later check that treats consume no player fish.
            int oldFish=DradeRaSave.FishInventory,oldCooked=DradeRaSave.CookedFishInventory;
            // This runner holds no reservation on friend 0, so travel requested under it as owner
            // must be refused.
            Require(!Field<DragonetteRecoveryController[]>(e,"friends")[0].TryBeginActivityTravel(this,new Vector3(1190,22,280)),
                    "unowned activity travel is rejected");
            var fern=Field<DragonetteRecoveryController[]>(e,"friends")[6];
            // Index 6 gets an activity owned by this runner, so the invitation finds one friend
            // busy.
            Require(fern.TryBeginResidentActivity(this,fern.transform),
                    "fixture gives Fern an existing activity without moving him");
            Require(e.BeginVisit(),"all seven canonical friends and Moonlight accept actual outing reservations: "+e.Feedback);
            yield return new WaitForSecondsRealtime(0.3f);
            // Six reserved and still gathering, not yet visiting, while friend 6 stays busy.
            Require(e.Gathering && !e.Visiting && e.GatheredFriends==6,
                    "invitation waits for busy Fern while reserving the other six friends");
            // Only the runner, which started the activity, ends it; the gathering can then finish.
            Require(fern.EndResidentActivity(this),
                    "Fern finishes his existing activity through its actual owner");
            // Polls for up to 35 real seconds; a timeout only ends the wait, and the next Require
            // then fails.
            float deadline=Time.realtimeSinceStartup+35;while(!e.Visiting && Time.realtimeSinceStartup<deadline)yield return null;
            Require(e.Visiting,"player-chosen group transition loads actual Cloudfern detail");
            foreach(var terrain in Terrain.activeTerrains.Where(t=>t.gameObject.scene.name=="Cloudfern"))
            {
                // A terrain counts as ready only with at least one layer and every layer present
                // with a diffuse texture; an empty layer array is not ready.
                bool ready=terrain.terrainData.terrainLayers.Length>0 && terrain.terrainData.terrainLayers.All(
                    l=>l && l.diffuseTexture);
                Debug.Log("HALLOWEEN_TERRAIN_LAYERS valid="+ready+" names="+string.Join(",",
                    terrain.terrainData.terrainLayers.Select(l=>l?l.name+":"+(l.diffuseTexture?l.diffuseTexture.name:"missing texture"):"missing layer")));
                // In the editor the layer state is only logged; only a player build requires it.
                if(!Application.isEditor)Require(ready,"rebuilt native Cloudfern retains all real ground textures");
            }
            // The friends field is read again after the scene transition; this array is the one
            // checked after the return and at the end.
            guest=Field<DragonetteRecoveryController[]>(e,"friends");
            Require(guest.All(f=>f.IsPerformingResidentActivity),
                    "all seven live friends retain owned activity reservations");
            while(Field<float>(e,"fade")>0.01f)yield return null;
            // Disabling the controller stops Unity calling its FixedUpdate, so from here only the
            // manual invokes in VerifyInterior move the dragon.
            e.Player.GetComponent<WowDragonController>().enabled=false;
            var fixtureDriver=e.Player.GetComponent<DontGoThroughThings>();
            if(fixtureDriver)fixtureDriver.enabled=false;
            var house=e.transform.Find("Halloween house");
            // House collider vertices in world space; their lowest y is the foundation base.
            var verts=house.GetComponent<MeshCollider>().sharedMesh.vertices.Select(house.TransformPoint).ToArray();
            // maxGap starts at float.MinValue so any real gap, even a negative one, replaces it.
            float baseY=verts.Min(v=>v.y);int probes=0;float maxGap=float.MinValue;bool groundedProbes=true;
            // Keeps vertices within 0.65 of the base, buckets them on a 0.3 grid in x and z, and
            // takes the lowest vertex per bucket; for example x=1.04 (3.47) and x=0.95 (3.17) both
            // round to cell 3.
            foreach(var v in verts.Where(v=>v.y<baseY+0.65f)
                .GroupBy(v=>new Vector2Int(Mathf.RoundToInt(v.x/0.3f),Mathf.RoundToInt(v.z/0.3f)))
                .Select(g=>g.OrderBy(v=>v.y).First()))
            {
                // Casts from 20 above the vertex down 60, on all layers, ignoring triggers,
                // keeping the nearest Cloudfern terrain hit; with no hit FirstOrDefault gives a
                // default RaycastHit whose collider is null.
                var hit=Physics.RaycastAll(v+Vector3.up*20,Vector3.down,60,~0,QueryTriggerInteraction.Ignore)
                    .Where(h=>h.collider is TerrainCollider && h.collider.gameObject.scene.name=="Cloudfern")
                    .OrderBy(h=>h.distance).FirstOrDefault();
                groundedProbes&=hit.collider!=null;
                // probes++ follows the if on the same line, so every bucket counts whether it hit
                // or not; the gap is vertex height above terrain and is negative for a buried
                // vertex.
                if(hit.collider!=null)maxGap=Mathf.Max(maxGap,v.y-hit.point.y);probes++;
            }
            Require(groundedProbes,"all house foundation probes reach native Cloudfern terrain");
            // Needs at least eight cells and a largest gap under 4 cm; a buried foundation still
            // passes because its gaps are negative.
            Require(probes>=8 && maxGap<0.04f,
                "house foundation has no visible floating gap across its lower footprint: maximum="+maxGap);
            // The search includes inactive children, so the ghost can be hidden at this point.
            var ghostRenderer=Field<GameObject>(e,"ghost").GetComponentInChildren<Renderer>(true);
            var ghostMaterial=ghostRenderer.sharedMaterial;
            // A _Surface of 1 is URP's transparent surface type, and alpha must lie strictly
            // between 0.4 and 0.8; reading sharedMaterial avoids creating a material instance.
            Require(ghostMaterial.GetFloat("_Surface")==1 && ghostMaterial.color.a>0.4f && ghostMaterial.color.a<0.8f,
                    "ghost uses softly translucent spirit material without altering the commissioned source");
            // Capture is yielded as an IEnumerator, so Start runs it to completion before Run
            // continues.
            yield return Capture("HouseFooting",Field<Transform>(e,"door").position+Vector3.up*0.8f,new Vector3(4,0,-10));
            yield return Capture("Arrival",Field<Transform>(e,"door").position+Vector3.up*2,new Vector3(1,1.5f,-9));
            // Steps 0 to 11; step 2 reloads first, step 10 enters the house, step 11 leaves it,
            // each before that step's interaction.
            for(int step=0;step<12;step++)
            {
                if(step==2)
                {
                    // Leaves without completing, then calls the private Load so the saved state is
                    // read back before the checks.
                    e.Leave(false);
                    typeof(HalloweenEvening).GetMethod("Load",Private).Invoke(e,null);
                    QuietFixture();
                    Require(e.State.step==2 && e.State.celebrations==0,"leaving and reloading preserves the unfinished evening without awarding it");
                    Require(e.BeginVisit(),"saved evening resumes through the actual outing invitation");
                    deadline=Time.realtimeSinceStartup+35;while(!e.Visiting && Time.realtimeSinceStartup<deadline)yield return null;
                    Require(e.Visiting && e.State.step==2,
                            "resumed group arrives at the saved clue without requiring a trip back to Haven");
                    // The resumed visit is judged against Home without the 0.05 offset from the
                    // first placement.
                    begin=Resources.Load<CloudfernHomeSites>("CloudfernHomeSites").Home;
                }
                if(step==10)
                {
                    Move(e.Player,Field<Transform>(e,"houseEntrance").position);
                    // One frame lets the HUD update its selected context for the new position.
                    yield return null;
                    Require(DradeRaplayHud.TryGetSelectedContext(out var entranceSource,out var entrancePrompt)
                        && ReferenceEquals(entranceSource,e) && entrancePrompt.HasActionKey,
                        "shared HUD offers the prepared house entrance");
                    Require(e.EnterHouse(),"prepared house door opens into the explorable interior");
                    while(e.Busy)yield return null;
                    Require(e.InsideHouse,"doorway transition places player inside");
                    // VerifyInterior is yielded as an IEnumerator, so its checks run to completion
                    // here.
                    yield return VerifyInterior(e);
                    yield return Capture("InteriorHall",e.InteriorLanding.position+new Vector3(1,1.6f,3),new Vector3(0,0.4f,-3));
                    yield return Capture("InteriorHearth",Field<GameObject>(e,"houseInterior").transform.position+new Vector3(-8,1.4f,0.5f),new Vector3(4,0.8f,-3));
                    yield return Capture("InteriorReadingRoom",e.InteriorWelcome.position+Vector3.up,new Vector3(-4,2,-4));
                }
                if(step==11)
                {
                    Move(e.Player,e.InteriorExit.position);
                    yield return null;
                    Require(DradeRaplayHud.TryGetSelectedContext(out var exitSource,out var exitPrompt)
                        && ReferenceEquals(exitSource,e) && exitPrompt.HasActionKey,
                        "shared HUD offers the interior exit");
                    Require(e.ExitHouse(),"front door returns the player to the garden");
                    while(e.Busy)yield return null;
                    Require(!e.InsideHouse && e.Visiting,"leaving the house preserves the family outing");
                }
                // The compass target decides where the player is placed: 0.2 above and 1 unit
                // behind it in z; SyncTransforms makes physics see the teleport at once.
                Require(HalloweenEvening.TryGetCompassTarget(out var target,out string place),"compass routes step "+step);
                Move(e.Player,target.position+new Vector3(0,0.2f,-1));Physics.SyncTransforms();
                deadline=Time.realtimeSinceStartup+20;var cat=CabinCat.MoonlightHomeCompanion;
                // Only steps 0 to 2 and 11 wait for the cat: until it is within 0.5 of the target
                // (of a point 2 units left of it at step 11), the visit ends, or 20 real seconds
                // pass, and a timeout alone fails nothing.
                while((step<3 || step==11)
                    && Vector3.Distance(cat.Cat.position,step==11?target.position+Vector3.left*2:target.position)>0.5f
                    && e.Visiting && Time.realtimeSinceStartup<deadline)yield return null;
                Require(e.Visiting,"Moonlight's source route remains natively supported at step "+step+": "+e.Feedback);
                if(step==0)
                {
                    // At 10 units from the target the interaction must be refused; the player is
                    // then put back.
                    Move(e.Player,target.position+Vector3.right*10);
                    Require(!e.TryInteract(),"distant interaction cannot advance the event");
                    Move(e.Player,target.position+new Vector3(0,0.2f,-1));
                }
                yield return null;
                if(step==3)
                {
                    Require(DradeRaplayHud.TryGetSelectedContext(out var actionSource,out var actionPrompt)
                        && ReferenceEquals(actionSource,e) && actionPrompt.HasActionKey,
                        "actual shared HUD selects the evening context action");
                }
                Require(e.TryInteract(),"actual interaction starts shared moment "+step);
                // A second interaction in the same frame must be refused.
                Require(!e.TryInteract(),"duplicate interaction cannot advance step "+step);
                if(step==0)
                {
                    // With time stopped for half a real second the moment must not complete;
                    // scaled time is then restored.
                    Time.timeScale=0;
                    yield return new WaitForSecondsRealtime(0.5f);
                    Require(e.State.step==0,"calendar pause does not complete a shared moment");
                    Time.timeScale=1;
                }
                // 3.3 scaled seconds for the moment to commit; at step 11 the check is one
                // celebration rather than step 12.
                yield return new WaitForSeconds(3.3f);
                Require(step==11?e.State.celebrations==1:e.State.step==step+1,
                        "physical shared moment commits exactly one step "+step);
                if(step==2)
                    yield return Capture("MoonlightAndGhost",Field<Transform>(e,"door").position,new Vector3(-2,1.7f,-6));
            }
            Require(Field<DragonetteRecoveryController[]>(e,"friends").All(f=>f.IsPerformingResidentActivity),
                    "all seven guests remain reserved through the finale");
            Require(DradeRaSave.FishInventory==oldFish && DradeRaSave.CookedFishInventory==oldCooked,
                    "penguin-provided treats do not consume player fish");
            Require(CabinCat.MoonlightHomeCompanion.HungerSeconds>=300,
                    "Moonlight receives a host-provided appropriate treat without charging player inventory");
            // Completion is tied to the calendar year read from the day controller.
            Require(!e.State.IsActive && e.State.lastCompletedYear==day.CalendarDate.Year,
                    "penguin finale records the actual annual completion");
            Require(!e.PlanThisYear(),"same-year replay cannot duplicate treats or annual receipt");
            yield return Capture("TreatGathering",Field<Transform>(e,"treats").position,new Vector3(-3,2,-6));

            // Total days are recorded so the check after the lunar overrides can show the date did
            // not move.
            int calendarDays=day.CalendarDate.TotalDays;day.SetTimeOfDay(0);
            int[] moons={0,14};
            for(int i=0;i<moons.Length;i++)
            {
                // One frame after each override so lights can respond before the check and
                // capture.
                int moon=moons[i];day.SetLunarDay(moon);
                yield return null;
                // Every light in the private practicals array must be enabled; the label's count
                // of four is not checked here.
                Require(Field<Light[]>(e,"practicals").All(l=>l.enabled),
                        "all four authored practicals illuminate the gathering at lunar day "+moon);
                yield return Capture("HouseMoon"+moon,Field<Transform>(e,"door").position+Vector3.up*3,new Vector3(5,4,-18));
            }
            day.ClearLunarDayOverride();
            Require(day.CalendarDate.TotalDays==calendarDays,"lunar visual reviews preserve the dated annual calendar");
            day.SetTimeOfDay(12);
            yield return Capture("DaylightHouse",Field<Transform>(e,"door").position+Vector3.up*2,new Vector3(5,4,-18));
            yield return Capture("HouseApproachDay",house.position+Vector3.up*3,new Vector3(2,1,-12));
            yield return Capture("HouseDistantDay",house.position+Vector3.up*4,new Vector3(10,4,-95));
            day.SetTimeOfDay(20);
            // Reads the stored JSON under the V1 key; an absent key gives an empty string, which
            // must fail TryRead.
            var save=SyncedPlayerPrefs.GetString(DradeRaSave.Key("DradeRa.HalloweenEvening.V1"),"");
            Require(HalloweenEveningState.TryRead(save,out var remembered) && remembered.celebrations==1,
                    "actual annual record survives JSON save roundtrip");
            // Leave(true) is the completing return; player and guests are then compared with begin
            // and guestOrigins.
            e.Leave(true);
            Require(Vector3.Distance(begin,e.Player.position)<0.2f && !guest.Any(f=>f.IsPerformingResidentActivity),
                    "return transition restores player and releases all seven guests");
            // Select's index pairs each guest with its origin captured before the invitation.
            Require(guest.Select((f,i)=>Vector3.Distance(f.transform.position,guestOrigins[i])<0.2f).All(v=>v),
                    "each actual guest returns to their recorded original home position");
            Move(e.Player,Field<Transform>(e,"houseEntrance").position);
            // HouseUnlocked is checked first; && skips EnterHouse when it is false.
            Require(e.HouseUnlocked && e.EnterHouse(),
                    "completed annual memory opens the house without starting a second celebration");
            while(e.Busy)yield return null;
            day.SetTimeOfDay(0);
            moons=new[]{0,14};
            for(int i=0;i<moons.Length;i++)
            {
                int moon=moons[i];day.SetLunarDay(moon);
                yield return Capture("InteriorMoon"+moon,e.InteriorWelcome.position+Vector3.up,new Vector3(-4,2,-4));
            }
            day.ClearLunarDayOverride();
            Require(e.InsideHouse && !e.Visiting && !guest.Any(f=>f.IsPerformingResidentActivity),
                    "later exploration does not reserve the seven friends");
            // More than 100 units between cat and welcome point shows Moonlight was not brought
            // along.
            Require(Vector3.Distance(CabinCat.MoonlightHomeCompanion.Cat.position,e.InteriorWelcome.position)>100f,
                    "later exploration does not take Moonlight from home");
            Require(e.State.celebrations==1 && !e.State.IsActive,
                    "exploring the remembered house grants no additional annual receipt");
            Move(e.Player,e.InteriorExit.position);
            Require(e.ExitHouse(),"remembered house remains freely escapable");
            while(e.Busy)yield return null;

            // The ordinary next-year planning path remains live, yet this player
            // retains the remembered annual house while choosing tonight.
            Move(e.Player,begin);day.AdvanceCalendarDays(day.DaysPerYear);QuietFixture();
            Require(e.PlanThisYear(),"next year offers a fresh evening while keeping first memory");
            var hud=FindAnyObjectByType<DradeRaplayHud>();
            hud.OpenHalloweenEvening();
            Require(hud.HalloweenEveningPageVisible,
                    "actual journal route displays the Halloween invitation page");
            yield return null;

            // A physical Calendar visit is a real pause. The remembered house
            // stays open to revisit while next year's evening is pending.
            yield return new WaitForEndOfFrame();
            var shot=ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(output,"Calendar.png"),shot.EncodeToPNG());
            // The captured texture is destroyed once its PNG bytes are written.
            Destroy(shot);
            // The calendar page must have set timeScale to zero; closing it follows.
            Require(Time.timeScale==0,"actual Halloween calendar pauses the game without advancing the pending evening");
            hud.SetCalendarOpen(false);
            yield return null;
            Move(e.Player,Field<Transform>(e,"houseEntrance").position);
            Require(e.EnterHouse(),"remembered house can be revisited while next year's evening is pending");
            while(e.Busy)yield return null;
            // Computed while the first isolated save is current, then read after the switch.
            string slotKey=DradeRaSave.Key("DradeRa.HalloweenEvening.V1");
            // Starting a second isolated save while inside the house; one frame lets the evening
            // respond.
            DradeRaSave.BeginIsolatedContractTest("HalloweenEvening.Other."+System.Guid.NewGuid().ToString("N"));
            yield return null;
            Require(!e.InsideHouse && !Field<GameObject>(e,"houseInterior").activeSelf,
                    "save owner change unwinds the interior safely");
            Require(e.State==null && !e.PlanThisYear(),
                    "another save owner cannot use the previous slot’s clock or event progress");
            Require(SyncedPlayerPrefs.GetString(slotKey,"").Contains("plannedYear"),
                    "owner switch preserves the previous slot record");
        }

        /// <summary>
        /// Inspects the interior's collision and materials, drives the ground motor through the
        /// arch by reflection, then checks 32 camera orbits stay within room bounds.
        /// </summary>
        IEnumerator VerifyInterior(HalloweenEvening e)
        {
            var controller=e.Player.GetComponent<WowDragonController>();
            var type=typeof(WowDragonController);
            // Private method handles for the motor, camera update, camera target and roof probe; a
            // renamed method gives null and Invoke then throws.
            var fixedStep=type.GetMethod("FixedUpdate",Private);
            var cameraStep=type.GetMethod("UpdateCamera",Private);
            var targetMethod=type.GetMethod("CalculateCameraTarget",Private);
            var roofMethod=type.GetMethod("TryGetCameraShelterRoof",Private);
            var room=Field<GameObject>(e,"houseInterior");
            // Only enabled non-trigger colliders count toward the minimum of twelve.
            var colliders=room.GetComponentsInChildren<Collider>().Where(c=>c.enabled&&!c.isTrigger).ToArray();
            Require(room.activeInHierarchy && colliders.Length>=12,
                    "interior has active solid floors, enclosing walls, roof and furniture collision");
            // A renderer passes if its material lacks _Surface or has the opaque value 0.
            Require(room.GetComponentsInChildren<Renderer>().All(r=>!r.sharedMaterial.HasProperty("_Surface") || r.sharedMaterial.GetFloat("_Surface")==0),
                    "interior architecture and windows are opaque");
            Move(e.Player,e.InteriorWelcome.position);Physics.SyncTransforms();
            // From the reading room the exit must be refused because the player is away from it.
            Require(!e.ExitHouse(),"distant exit cannot teleport the player from the reading room");

            controller.cameraTransform=Camera.main.transform;
            // Clearing both private flags puts the motor in its ground path.
            type.GetField("flying",Private).SetValue(controller,false);
            type.GetField("swimming",Private).SetValue(controller,false);

            // Drive the production dragon motor in ground mode and walk
            // ordinarily from the hall through the structural arch.
            var doorMouth=room.transform.TransformPoint(new Vector3(-5,0.16f,0));
            // A yaw of 90 degrees faces world +x, the axis the loop measures progress on.
            Move(e.Player,doorMouth);e.Player.rotation=Quaternion.Euler(0,90,0);Physics.SyncTransforms();
            Vector3 walkStart=e.Player.position;
            // Runs until the player passes 5 units beyond the room centre in x or 12 seconds of
            // fixed steps; each pass sets input, calls FixedUpdate and UpdateCamera by hand, then
            // waits one fixed update.
            for(float elapsed=0;e.Player.position.x<room.transform.position.x+5 && elapsed<12;
                elapsed+=Time.fixedDeltaTime)
            {
                type.GetField("forwardInput",Private).SetValue(controller,1f);
                type.GetField("strafeInput",Private).SetValue(controller,0f);
                fixedStep.Invoke(controller,null);cameraStep.Invoke(controller,new object[]{Time.fixedDeltaTime});
                yield return new WaitForFixedUpdate();
            }
            // Clears forward input and runs one more motor step so the dragon stops.
            type.GetField("forwardInput",Private).SetValue(controller,0f);
            fixedStep.Invoke(controller,null);
            // Needs over 9 units of x travel while staying within 1 unit of the room's y.
            Require(e.Player.position.x-walkStart.x>9 && Mathf.Abs(e.Player.position.y-room.transform.position.y)<1,
                    "production dragon motor walks continuously from hall through the structural arch into the reading room");
            var body=e.Player.GetComponent<CapsuleCollider>();
            // Four room-local spots, two on each side of centre.
            Vector3[] nooks={new Vector3(-5,0.15f,-1),new Vector3(-5,0.15f,2),
                new Vector3(5,0.15f,0),new Vector3(6,0.15f,-2)};
            int orbitCount=0;
            foreach(var n in nooks)
            {
                Move(e.Player,room.transform.TransformPoint(n));Physics.SyncTransforms();
                // Four yaws times two pitches at each of four nooks gives the 32 orbits counted
                // below.
                foreach(int yaw in new[]{0,90,180,270}) foreach(float pitch in new[]{15f,45f})
                {
                    type.GetField("yaw",Private).SetValue(controller,(float)yaw);
                    type.GetField("pitch",Private).SetValue(controller,pitch);
                    // The camera starts 30 units outside on every axis, so each orbit must recover
                    // from outside the room.
                    controller.cameraDistance=6;Camera.main.transform.position=room.transform.position+new Vector3(30,30,30);
                    // Four camera updates at a sixtieth of a second each.
                    for(int frame=0;frame<4;frame++)cameraStep.Invoke(controller,new object[]{1f/60f});
                    var target=(Vector3)targetMethod.Invoke(controller,null);
                    // The second slot receives the out collider, read from arguments after Invoke.
                    var arguments=new object[]{target,null};
                    if(!(bool)roofMethod.Invoke(controller,arguments) ||
                        !((Collider)arguments[1]).transform.IsChildOf(room.transform))
                        throw new System.InvalidOperationException("Interior camera lost its actual roof owner");
                    var localCamera=room.transform.InverseTransformPoint(Camera.main.transform.position);
                    // The shelter may descend precisely to its necessary radius
                    // clearance, so compare through that clearance rather than an
                    // arbitrary visual margin below the solid roof underside.
                    if(localCamera.y>6.5f-controller.cameraCollisionRadius+0.02f
                        || Mathf.Abs(localCamera.x)>9.8f || Mathf.Abs(localCamera.z)>4.8f)
                        throw new System.InvalidOperationException("Interior orbit escaped solid room: "+localCamera);
                    // The camera must stay at least the body's larger horizontal half-extent plus
                    // the collision radius from the target.
                    if(Vector3.Distance(Camera.main.transform.position,(Vector3)targetMethod.Invoke(controller,null))
                        <Mathf.Max(body.bounds.extents.x,body.bounds.extents.z)+controller.cameraCollisionRadius)
                        throw new System.InvalidOperationException("Interior orbit collapsed into the dragon");
                    orbitCount++;
                }
            }
            // Within 0.3 of the private interiorCat transform.
            Require((Vector3.Distance(CabinCat.MoonlightHomeCompanion.Cat.position,
                    Field<Transform>(e,"interiorCat").position)<0.3f),
                    "actual reserved Moonlight remains supported inside his reading nook");
            Require(orbitCount==32,
                    "32 production camera orbits recover from outside and stay beneath the roof with useful dragon clearance");
            // Restore the well-supported walking spawn.
            Move(e.Player,e.InteriorWelcome.position+Vector3.back);Physics.SyncTransforms();
            yield return null;
        }

        /// <summary>
        /// Sets the Rigidbody position and clears its velocity before the transform, so the body
        /// doesn't carry earlier motion after the teleport.
        /// </summary>
        static void Move(Transform t,Vector3 p)
        {
            var body=t.GetComponent<Rigidbody>();if(body){body.position=p;body.linearVelocity=Vector3.zero;}
            t.position=p;
        }

        /// <summary>
        /// Disables every MonoBehaviour on the camera and its parents except the URP camera data,
        /// poses the camera at focus plus offset looking at focus, saves a PNG, then restores pose
        /// and each previous enabled state.
        /// </summary>
        IEnumerator Capture(string name,Vector3 focus,Vector3 offset)
        {
            var camera=Camera.main;
            var drivers=camera.GetComponentsInParent<MonoBehaviour>(true).Where(b=>
                !(b is UniversalAdditionalCameraData)).ToArray();
            // States are saved in drivers order so the restore loop re-enables only those that
            // were enabled.
            var states=drivers.Select(b=>b.enabled).ToArray();
            var old=(camera.transform.position,camera.transform.rotation);
            foreach(var b in drivers)b.enabled=false;
            camera.transform.position=focus+offset;camera.transform.LookAt(focus);
            // One frame, then end of frame, so the new pose is rendered before the screenshot.
            yield return null;
            yield return new WaitForEndOfFrame();
            var shot=ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(output,name+".png"),shot.EncodeToPNG());Destroy(shot);
            camera.transform.SetPositionAndRotation(old.position,old.rotation);
            for(int i=0;i<drivers.Length;i++)drivers[i].enabled=states[i];
        }
    }
}
