/*
 * Checks Cloudfern activities (a two-flier glide, a guided flight, a three-member loop and a perch
 * restoration) and turns only fully satisfied runs into immutable evidence objects. Each progress
 * or observation object is built for one save key, slot, company mask and day, then fed one sample
 * per tick through Observe. A sample with a different scope, an earlier date, non-finite input or
 * a step outside (0, 0.5] seconds latches Failed for good. Evidence() returns null until the run
 * is complete, and Matches re-checks the same limits against the caller's current save.
 * ScriptableObject site assets hold authored positions, and two singleton MonoBehaviours set art
 * visibility from HavenOccasionController state every LateUpdate.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
namespace DradeRa.Community {
public sealed class CloudfernGlideEvidence{ readonly string scope; readonly int slot;readonly int company;readonly int day;
public int Samples{get;} public float Metres{get;} public float SharedFlightSeconds{get;}public float LevelGlideSeconds{get;}
internal CloudfernGlideEvidence(string key,int saveSlot,int mask,int date,int count,float metres,float shared,float glide){scope=key;slot=saveSlot;company=mask;day=date;Samples=count;Metres=metres;SharedFlightSeconds=shared;LevelGlideSeconds=glide;}
/// <summary>
/// Counts only for the same key, slot and exact mask on the recorded day or later, and only while
/// the stored figures still meet the minimums Complete required: 30 samples, 30 m, 4 s of shared
/// flight and 2 s of level glide.
/// </summary>
internal bool Matches(string key,int saveSlot,int mask,int date)=>scope==key&&slot==saveSlot&&company==mask&&date>=day&&Samples>=30&&float.IsFinite(Metres)&&Metres>=30&&float.IsFinite(SharedFlightSeconds)&&SharedFlightSeconds>=4&&float.IsFinite(LevelGlideSeconds)&&LevelGlideSeconds>=2;}
/// <summary>
/// previousPlayer and previousGale hold the last accepted positions. playerPoint and galePoint
/// index the next air checkpoint (0 to 2). rest adds up seconds of unbroken valid landing.
/// </summary>
public sealed class CloudfernGlideProgress{readonly string scope;readonly int slot;readonly int company;readonly Vector3 start;readonly Vector3 finish;readonly Vector3[] air;Vector3 previousPlayer;Vector3 previousGale;float playerMetres;float galeMetres;float shared;float level;float rest;int day;int samples;int playerPoint;int galePoint;bool started;
/// <summary>
/// Needs rest of at least 4, so the landing must be held. Once this is true, Observe returns early
/// and every counter stays frozen.
/// </summary>
public bool Failed{get;private set;}public int PlayerCheckpoint=>playerPoint;public bool Complete=>!Failed&&samples>=30&&playerPoint==2&&galePoint==2&&playerMetres>=30&&galeMetres>=30&&shared>=4&&level>=2&&rest>=4;
/// <summary>
/// The course needs finite points, exactly two air points, and a start and finish at least 30 m
/// apart on the horizontal. The route is cloned, so later changes to the caller's array have no
/// effect.
/// </summary>
public CloudfernGlideProgress(string key,int saveSlot,int mask,int date,Vector3 from,Vector3 to,Vector3[] route){if(string.IsNullOrEmpty(key)||date<0||!CloudfernState.ValidCompany(mask)||!Finite(from)||!Finite(to)||route==null||route.Length!=2||!Finite(route[0])||!Finite(route[1])||Planar(from,to)<30)throw new ArgumentException("Current supported glide course required");scope=key;slot=saveSlot;company=mask;day=date;start=from;finish=to;air=(Vector3[])route.Clone();}
/// <summary>
/// Planar drops height. For a=(3,10,4) and b=(0,0,0) it gives 5.
/// </summary>
static bool Finite(Vector3 p)=>float.IsFinite(p.x)&&float.IsFinite(p.y)&&float.IsFinite(p.z);static float Planar(Vector3 a,Vector3 b)=>Vector3.ProjectOnPlane(a-b,Vector3.up).magnitude;
/// <summary>
/// The date may move forward but never back. The stored day follows the latest sample, so evidence
/// records the day the run finished.
/// </summary>
public void Observe(string key,int saveSlot,int mask,int date,Vector3 player,Vector3 gale,bool eligible,bool bothFlying,bool levelGliding,bool dryLanding,float seconds){if(Failed||Complete)return;if(key!=scope||saveSlot!=slot||mask!=company||date<day||!eligible||!Finite(player)||!Finite(gale)||!float.IsFinite(seconds)||seconds<=0||seconds>.5f){Failed=true;return;}day=date;
if(!started){if((Planar(player,start)>9||Planar(gale,start)>9)||bothFlying||!dryLanding){Failed=true;return;}started=true;}else{float a=Vector3.Distance(player,previousPlayer);float b=Vector3.Distance(gale,previousGale);if(a>60*seconds+.5f||b>60*seconds+.5f){Failed=true;return;}playerMetres+=Planar(player,previousPlayer);galeMetres+=Planar(gale,previousGale);}previousPlayer=player;previousGale=gale;samples++;
// Checkpoints advance only while both are flying, in order and within 12 m in 3D. Each flier
// advances at most one checkpoint per sample.
if(bothFlying){shared+=seconds;if(levelGliding)level+=seconds;if(playerPoint<2&&Vector3.Distance(player,air[playerPoint])<=12)playerPoint++;if(galePoint<2&&Vector3.Distance(gale,air[galePoint])<=12)galePoint++;}
// Any sample that fails the landing test sets rest back to 0, so the 4 s must be continuous, for
// example eight samples of 0.5 s each. The player must land within 5 m of the finish and Gale
// within 9 m.
bool landing=playerPoint==2&&galePoint==2&&playerMetres>=30&&galeMetres>=30&&shared>=4&&level>=2&&dryLanding&&!bothFlying&&Planar(player,finish)<=5&&Planar(gale,finish)<=9;rest=landing?rest+seconds:0;
}
/// <summary>
/// Metres is the shorter of the two fliers' distances, so both must have covered it.
/// </summary>
public CloudfernGlideEvidence Evidence()=>Complete?new CloudfernGlideEvidence(scope,slot,company,day,samples,Mathf.Min(playerMetres,galeMetres),shared,level):null;}
public sealed class CloudfernGlideSites:ScriptableObject{[SerializeField]Vector3 start,finish;[SerializeField]Vector3[] air;
/// <summary>
/// Whether a valid course's glide is recorded in state on or before day with exactly company.
/// </summary>
public bool IsEarnedAt(int day,int company,CloudfernState state)=>IsValid&&state!=null&&state.GlideEarned(day,company);
/// <summary>
/// AirPoint clamps the index, so -1 reads air[0] and 5 reads air[1].
/// </summary>
public Vector3 Start=>start;public Vector3 Finish=>finish;public Vector3 AirPoint(int index)=>air[Mathf.Clamp(index,0,air.Length-1)];
static bool Finite(Vector3 p)=>float.IsFinite(p.x)&&float.IsFinite(p.y)&&float.IsFinite(p.z);
/// <summary>
/// Both air points must be more than 10 m above the higher of start and finish. Start and finish
/// must be at least 30 m apart on the horizontal but less than 100 m apart in 3D.
/// </summary>
public bool IsValid=>Finite(start)&&Finite(finish)&&air!=null&&air.Length==2&&Finite(air[0])&&Finite(air[1])&&Vector3.ProjectOnPlane(finish-start,Vector3.up).magnitude>=30&&air[0].y>Mathf.Max(start.y,finish.y)+10&&air[1].y>Mathf.Max(start.y,finish.y)+10&&Vector3.Distance(start,finish)<100;}
public sealed class CloudfernGuideEvidence{readonly string scope;readonly int slot;readonly int company;readonly int day;
public OwnedGuideFlightEvidence Flight{get;}public int Samples{get;}public float Seconds{get;}
internal CloudfernGuideEvidence(string key,int saveSlot,int mask,int date,OwnedGuideFlightEvidence flight,int samples,float seconds){scope=key;slot=saveSlot;company=mask;day=date;Flight=flight;Samples=samples;Seconds=seconds;}
/// <summary>
/// Also requires the guide flight evidence to have at least 8 waypoints and to pass its own Matches
/// for the same save and date.
/// </summary>
internal bool Matches(string key,int saveSlot,int mask,int date)=>scope==key&&slot==saveSlot&&company==mask&&date>=day&&Samples>=30&&float.IsFinite(Seconds)&&Seconds>=8&&Flight!=null&&Flight.Waypoints>=8&&Flight.Matches(key,saveSlot,mask,date);}
public sealed class CloudfernGuideObservation{readonly string scope;readonly int slot;readonly int company;int day;int samples;float seconds;
public bool Failed{get;private set;}
public CloudfernGuideObservation(string key,int saveSlot,int mask,int date){if(string.IsNullOrEmpty(key)||!CloudfernState.ValidCompany(mask)||date<0)throw new ArgumentException("Current guide save/company required");scope=key;slot=saveSlot;company=mask;day=date;}
/// <summary>
/// Adds up samples and elapsed seconds. Any mismatch, unsupported tick or out-of-range step latches
/// Failed, and unlike the other progress classes there is no Complete early-out.
/// </summary>
public void Observe(string key,int saveSlot,int mask,int date,bool supportedAndWatching,float elapsed){if(Failed)return;if(key!=scope||saveSlot!=slot||mask!=company||date<day||!supportedAndWatching||!float.IsFinite(elapsed)||elapsed<=0||elapsed>.5f){Failed=true;return;}day=date;samples++;seconds+=elapsed;}
/// <summary>
/// Returns null unless the run has 30 or more samples and 8 or more seconds, and the supplied
/// flight has 8 or more waypoints and matches this scope at the latest observed day.
/// </summary>
public CloudfernGuideEvidence Evidence(OwnedGuideFlightEvidence flight)=>Failed||samples<30||seconds<8||flight==null||flight.Waypoints<8||!flight.Matches(scope,slot,company,day)?null:new CloudfernGuideEvidence(scope,slot,company,day,flight,samples,seconds);}
public sealed class CloudfernGuideSites:ScriptableObject{[SerializeField]Vector3[] points;
public Vector3 Launch=>points[0];
/// <summary>
/// The route must have 6 to 10 finite points, close on itself (first and last within 0.1 m), keep
/// every point within 70 m of the first, and have a path length from 40 to 120 m.
/// </summary>
public bool IsValid=>points!=null&&points.Length>=6&&points.Length<=10&&points.All(p=>float.IsFinite(p.x)&&float.IsFinite(p.y)&&float.IsFinite(p.z))&&Vector3.Distance(points[0],points[points.Length-1])<.1f&&points.All(p=>Vector3.Distance(p,points[0])<=70)&&Length(points)>=40&&Length(points)<=120;
/// <summary>
/// Zips the array with itself shifted by one and sums the segment lengths. For (0,0,0), (3,4,0),
/// (3,4,12) this gives 5 + 12 = 17.
/// </summary>
static float Length(Vector3[] p)=>p.Zip(p.Skip(1),Vector3.Distance).Sum();
/// <summary>
/// Replaces both ends with the launch so the route stays closed. The clone leaves the asset's array
/// unchanged.
/// </summary>
public Vector3[] FromSupportedLaunch(Vector3 launch){Vector3[] route=(Vector3[])points.Clone();route[0]=route[route.Length-1]=launch;return route;}}
public sealed class CloudfernHomeRibbonPresentation:MonoBehaviour{[SerializeField]GameObject fittedArt;[SerializeField]Transform ribbon;Quaternion rest;bool initialized;
public static CloudfernHomeRibbonPresentation Active{get;private set;}
public bool IsVisible=>fittedArt&&fittedArt.activeSelf;
/// <summary>
/// A second instance disables itself while another is Active. The ribbon's resting rotation is
/// captured only once, so re-enabling does not capture a swayed pose.
/// </summary>
void OnEnable(){if(Active&&Active!=this){Debug.LogError("Duplicate Cloudfern home ribbon",this);enabled=false;return;}Active=this;if(!initialized&&ribbon){rest=ribbon.localRotation;initialized=true;}}
/// <summary>
/// Puts the ribbon back to its resting rotation so the sway leaves no offset behind.
/// </summary>
void OnDisable(){if(Active==this)Active=null;if(initialized&&ribbon)ribbon.localRotation=rest;}
/// <summary>
/// While fitted, sways the ribbon ±6 degrees about local Z. sin(t·π/8) gives one full swing every
/// 16 s.
/// </summary>
void LateUpdate(){HavenOccasionController haven=HavenOccasionController.Active;bool fitted=haven&&haven.OwnsCurrentSave&&haven.State.Cloudfern.RibbonFitted;fittedArt.SetActive(fitted);if(fitted&&initialized)ribbon.localRotation=rest*Quaternion.Euler(0,0,Mathf.Sin(Time.time*Mathf.PI/8)*6);}}
public sealed class CloudfernHomeSites:ScriptableObject{[SerializeField]Vector3 departure,home,ribbon,practiceLaunch;[SerializeField]Vector3[] airPoints,groundApproach;
public Vector3[] GroundApproach=>(Vector3[])groundApproach.Clone();
/// <summary>
/// Finds the approach segment nearest to the position on the horizontal by clamping the projection
/// onto each segment; on a tie the later segment wins. It returns that segment's end, or the next
/// point once within 1.5 m of it. For points (0,0,0), (10,0,0), (10,0,10) and position (5,0,2),
/// segment 1 gives d=4 and segment 2 gives d=25, so the target is (10,0,0).
/// </summary>
public Vector3 ApproachTarget(Vector3 position){float best=float.PositiveInfinity;int nearest=1;for(int i=1;i<groundApproach.Length;i++){Vector3 a=groundApproach[i-1],direction=Vector3.ProjectOnPlane(groundApproach[i]-a,Vector3.up);float fraction=Mathf.Clamp01(Vector3.Dot(Vector3.ProjectOnPlane(position-a,Vector3.up),direction)/Mathf.Max(.001f,direction.sqrMagnitude));float d=Vector3.ProjectOnPlane(position-(a+direction*fraction),Vector3.up).sqrMagnitude;if(d<=best){best=d;nearest=i;}}if(nearest<groundApproach.Length-1&&Vector3.ProjectOnPlane(position-groundApproach[nearest],Vector3.up).magnitude<1.5f)nearest++;return groundApproach[nearest];}
public Vector3 Departure=>departure;public Vector3 Home=>home;public Vector3 Ribbon=>ribbon;public Vector3 PracticeLaunch=>practiceLaunch;
public Vector3 AirPoint(int index)=>airPoints[index];
static bool Finite(Vector3 p)=>float.IsFinite(p.x)&&float.IsFinite(p.y)&&float.IsFinite(p.z);
/// <summary>
/// Departure must be at least 1000 m from home and the practice launch 30 to 60 m from it on the
/// horizontal. The approach runs from home to the practice launch, and both air points sit more
/// than 10 m above the higher of home and launch.
/// </summary>
public bool IsValid=>Finite(departure)&&Finite(home)&&Finite(ribbon)&&Finite(practiceLaunch)&&Vector3.ProjectOnPlane(departure-home,Vector3.up).magnitude>=1000&&Vector3.ProjectOnPlane(practiceLaunch-home,Vector3.up).magnitude>=30&&Vector3.ProjectOnPlane(practiceLaunch-home,Vector3.up).magnitude<=60&&Vector3.Distance(ribbon,home)<=12&&groundApproach!=null&&groundApproach.Length>=2&&groundApproach.All(Finite)&&Vector3.Distance(groundApproach[0],home)<1f&&Vector3.Distance(groundApproach[groundApproach.Length-1],practiceLaunch)<1f&&airPoints!=null&&airPoints.Length==2&&airPoints.All(p=>Finite(p)&&p.y>Mathf.Max(home.y,practiceLaunch.y)+10);}
public sealed class CloudfernLoopEvidence{readonly string scope;readonly int slot;readonly int company;readonly int day;
public int Samples{get;} public float Metres{get;}
internal CloudfernLoopEvidence(string key,int saveSlot,int mask,int date,int samples,float metres){scope=key;slot=saveSlot;company=mask;day=date;Samples=samples;Metres=metres;}
/// <summary>
/// Besides the usual scope and date checks, the company mask must have bit 64 set and the shortest
/// member distance must be at least 60 m.
/// </summary>
internal bool Matches(string key,int saveSlot,int mask,int date)=>scope==key&&slot==saveSlot&&company==mask&&date>=day&&(company&64)!=0&&Samples>=30&&float.IsFinite(Metres)&&Metres>=60;}
/// <summary>
/// Each three-element array is indexed 0 for the player, 1 for Gale and 2 for Blaze. metres is the
/// run total, legMetres is reset per leg, and next is each member's next checkpoint.
/// </summary>
public sealed class CloudfernLoopProgress{readonly string scope;readonly int slot;readonly int company;readonly Vector3 start;readonly Vector3 rest;readonly Vector3[][] points;readonly Vector3[] previous=new Vector3[3];readonly float[] metres=new float[3];readonly float[] legMetres=new float[3];readonly int[] next=new int[3];
int day;int samples;float pause;bool started;
public bool Failed{get;private set;}public int Leg{get;private set;}
/// <summary>
/// Leg 0 descends to the lower point and leg 1 returns to the start, so reaching Leg 2 means both
/// are done.
/// </summary>
public bool Complete=>!Failed&&Leg==2;
/// <summary>
/// The mask must include bit 64, and each leg needs exactly four finite checkpoints. Both arrays
/// are cloned.
/// </summary>
public CloudfernLoopProgress(string key,int saveSlot,int mask,int date,Vector3 upper,Vector3 lower,Vector3[] down,Vector3[] up){if(string.IsNullOrEmpty(key)||date<0||!CloudfernState.ValidCompany(mask)||(mask&64)==0||!Finite(upper)||!Finite(lower)||down==null||up==null||down.Length!=4||up.Length!=4||down.Any(p=>!Finite(p))||up.Any(p=>!Finite(p)))throw new ArgumentException("Named player/Gale/Blaze route loop required");scope=key;slot=saveSlot;company=mask;day=date;start=upper;rest=lower;points=new Vector3[][]{(Vector3[])down.Clone(),(Vector3[])up.Clone()};}
static bool Finite(Vector3 p)=>float.IsFinite(p.x)&&float.IsFinite(p.y)&&float.IsFinite(p.z);static float Planar(Vector3 a,Vector3 b)=>Vector3.ProjectOnPlane(a-b,Vector3.up).magnitude;public void Observe(string key,int saveSlot,int mask,int date,Vector3 player,Vector3 gale,Vector3 blaze,bool supported,float seconds){if(Failed||Complete)return;if(key!=scope||saveSlot!=slot||mask!=company||date<day||!supported||!Finite(player)||!Finite(gale)||!Finite(blaze)||!float.IsFinite(seconds)||seconds<=0||seconds>.5f){Failed=true;return;}day=date;
// On the first sample, all three members must be within 9 m of the start; started is set only
// after the loop so every member is checked. Later moves are capped at 20 m/s plus 0.5 m. Each
// member passes checkpoints in order, at most one per sample, within 9 m on the horizontal.
for(int i=0;i<3;i++){Vector3 position=i==0?player:i==1?gale:blaze;if(!started){if(Planar(position,start)>9){Failed=true;return;}}else{if(Vector3.Distance(position,previous[i])>20*seconds+.5f){Failed=true;return;}float moved=Planar(position,previous[i]);metres[i]+=moved;legMetres[i]+=moved;}previous[i]=position;if(next[i]<4&&Planar(position,points[Leg][next[i]])<=9)next[i]++;}started=true;samples++;
// The current leg ends at the lower point on leg 0 and at the start on leg 1. Every member must
// have passed all 4 checkpoints, moved at least 30 m on this leg, and stayed within range of the
// finish for 4 continuous seconds. Advancing clears next and legMetres but keeps the run totals.
Vector3 finish=Leg==0?rest:start;bool arrived=next.All(n=>n==4)&&legMetres.All(m=>m>=30)&&Planar(player,finish)<=5&&Planar(gale,finish)<=9&&Planar(blaze,finish)<=9;pause=arrived?pause+seconds:0;if(pause>=4){Leg++;pause=0;Array.Clear(next,0,3);Array.Clear(legMetres,0,3);}}
public CloudfernLoopEvidence Evidence()=>!Complete||samples<30||metres.Min()<60?null:new CloudfernLoopEvidence(scope,slot,company,day,samples,metres.Min());}
public sealed class CloudfernLoopSites:ScriptableObject{[SerializeField]Vector3[] descent;
public Vector3 Start=>descent[0];public Vector3 Rest{get{return descent[descent.Length-1];}}
public Vector3[] Route(bool returning){return returning?descent.Reverse().ToArray():(Vector3[])descent.Clone();}
/// <summary>
/// Picks the quarter, half and three-quarter points and the last point. For 8 points these are
/// indices 2, 4, 6 and 7, taken from the reversed route when returning.
/// </summary>
public Vector3[] Checkpoints(bool returning){Vector3[] route=Route(returning);return new[]{route[route.Length/4],route[route.Length/2],route[route.Length*3/4],route[route.Length-1]};}
public bool IsValid=>descent!=null&&descent.Length>=8&&descent.Length<=64&&descent.All(p=>float.IsFinite(p.x)&&float.IsFinite(p.y)&&float.IsFinite(p.z))&&Vector3.ProjectOnPlane(Start-Rest,Vector3.up).magnitude>=30;}
public sealed class CloudfernPerchEvidence{readonly string scope;readonly int slot;readonly int company;readonly int day;
public int Samples{get;} public float Seconds{get;}
internal CloudfernPerchEvidence(string key,int saveSlot,int mask,int date,int samples,float seconds){scope=key;slot=saveSlot;company=mask;day=date;Samples=samples;Seconds=seconds;}
internal bool Matches(string key,int saveSlot,int mask,int date)=>key==scope&&saveSlot==slot&&mask==company&&date>=day&&CloudfernState.PerchCompany(mask)&&Samples>=30&&float.IsFinite(Seconds)&&Seconds>=8;}
public sealed class CloudfernPerchPresentation:MonoBehaviour{[SerializeField]GameObject[] fallenTimbers,finishedParts;[SerializeField]GameObject ruinedRest;[SerializeField]Collider[] finishedColliders;[SerializeField]Bounds finishedFootprint;
public static CloudfernPerchPresentation Active{get;private set;}
/// <summary>
/// Is false when there are no colliders, so an empty setup never counts as enabled.
/// </summary>
public bool RestoredCollisionEnabled=>finishedColliders.Length>0&&Array.TrueForAll(finishedColliders,c=>c&&c.enabled&&c.gameObject.activeInHierarchy);
/// <summary>
/// Radius is the larger horizontal extent of the actor's capsule, or 0.6 without one. The
/// footprint, in this object's local space, grows by radius + 0.15 on each side. For a 4 m
/// footprint centred at 0 and radius 0.5, the edge moves to 2.65, so an actor at local x=2.7 counts
/// as clear.
/// </summary>
public bool KeepsWorkAreaClear(Transform actor){CapsuleCollider body=actor.GetComponent<CapsuleCollider>();float radius=body?Mathf.Max(body.bounds.extents.x,body.bounds.extents.z):.6f;Vector3 local=transform.InverseTransformPoint(actor.position);Bounds safe=finishedFootprint;safe.Expand(new Vector3(2*(radius+.15f),0,2*(radius+.15f)));return local.x<safe.min.x||local.x>safe.max.x||local.z<safe.min.z||local.z>safe.max.z;}
/// <summary>
/// Is false when no controller is active or it does not own the current save.
/// </summary>
public bool IsRestored=>HavenOccasionController.Active?.OwnsCurrentSave==true&&HavenOccasionController.Active.State.Cloudfern.PerchRestored;
public bool RestoredArtVisible=>IsRestored&&Array.TrueForAll(finishedParts,p=>p&&p.activeSelf);
public bool TimberVisible(int index)=>fallenTimbers[index]&&fallenTimbers[index].activeSelf;
void OnEnable(){if(Active&&Active!=this){Debug.LogError("Duplicate Cloudfern perch presentation",this);enabled=false;return;}Active=this;}
void OnDisable(){if(Active==this)Active=null;}
/// <summary>
/// Each fallen timber shows until its recovery is recorded, and all show without state. Finished
/// parts appear as the expedition's work fraction rises: with 4 parts, part i shows at fraction
/// (i+1)/4 or more, so 0.5 shows two. Colliders turn on only once restored.
/// </summary>
void LateUpdate(){HavenOccasionController haven=HavenOccasionController.Active;CloudfernState state=haven&&haven.OwnsCurrentSave?haven.State.Cloudfern:null;bool restored=state?.PerchRestored==true;float fraction=CloudfernExpedition.Active?CloudfernExpedition.Active.PerchWorkFraction:0;for(int i=0;i<fallenTimbers.Length;i++)fallenTimbers[i].SetActive(state==null||!state.PerchTimberRecovered(i));ruinedRest.SetActive(!restored);for(int i=0;i<finishedParts.Length;i++)finishedParts[i].SetActive(restored||fraction>=(i+1f)/finishedParts.Length);foreach(var c in finishedColliders)c.enabled=restored;}}
public sealed class CloudfernPerchSites:ScriptableObject{[SerializeField]Vector3 centre,workPoint;[SerializeField]Vector3[] timberPoints;
public Vector3 Centre=>centre;public Vector3 WorkPoint=>workPoint;public Vector3 TimberPoint(int index)=>timberPoints[index];
/// <summary>
/// All three timber points must be within 12 m of the centre, and the work point within 5 m of it.
/// </summary>
public bool IsValid=>timberPoints!=null&&timberPoints.Length==3&&timberPoints.All(p=>Finite(p)&&Vector3.Distance(p,centre)<12)&&Finite(centre)&&Finite(workPoint)&&Vector3.Distance(workPoint,centre)<5;
/// <summary>
/// Unlike the other Finite helpers, this one also requires a height above 10.7, so every perch
/// point must sit above that level.
/// </summary>
static bool Finite(Vector3 p)=>float.IsFinite(p.x)&&float.IsFinite(p.y)&&float.IsFinite(p.z)&&p.y>10.7f;}
}
