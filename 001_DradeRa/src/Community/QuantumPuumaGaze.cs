/*
 * Tracks physics and gameplay observations and turns them into pass/fail state or evidence
 * objects. Two small probes record collisions, and a fixed-step driver forwards steering targets
 * to a callback and keeps any exception it throws. A panda probe samples real paw vertices against
 * support colliders, and a pair of early and late probes bracket a rigidbody's rotation and
 * velocity within each frame. The progress classes take repeated Observe calls and accumulate
 * samples and seconds while key, slot, mask and day stay consistent, failing permanently on any
 * mismatch or jump. Each returns an evidence object from Evidence only once its thresholds are
 * met.
 */
using UnityEngine;
namespace DradeRa.Community
{
 public sealed class CloudfernRockLandingContact:MonoBehaviour
 {
  /// <summary>
  /// Touched is set only by this class and only to true, on an enter or stay contact with Expected,
  /// so it latches.
  /// </summary>
  public Collider Expected;public bool Touched{get;private set;}
  void OnCollisionEnter(Collision collision){if(collision.collider==Expected)Touched=true;}
  void OnCollisionStay(Collision collision){if(collision.collider==Expected)Touched=true;}
 }
 /// <summary>
 /// Last is overwritten on every stay callback with the other collider's name and each contact's
 /// point, normal and separation to four decimals, so it holds only the latest callback.
 /// </summary>
 sealed class CloudfernLogContactProbe:MonoBehaviour
 {public string Last="none";void OnCollisionStay(Collision collision){Last=collision.collider.name+" "+string.Join(";",System.Linq.Enumerable.Select(collision.contacts,c=>"point="+c.point.ToString("F4")+" normal="+c.normal.ToString("F4")+" separation="+c.separation.ToString("F4")));}}

 public sealed class CloudfernPhysicsReviewDriver:MonoBehaviour
 {
  /// <summary>
  /// failure keeps the callback's exception, so a later Steer or ThrowIfFailed rethrows it with its
  /// original stack trace.
  /// </summary>
  Vector3 destination;bool moving;System.Runtime.ExceptionServices.ExceptionDispatchInfo failure;
  /// <summary>
  /// Write-only for callers; each fixed step passes it the destination and moving flag last given
  /// to Steer.
  /// </summary>
  public System.Action<Vector3,bool> Tick{private get;set;}
  public int FixedTicks{get;private set;}
  public bool InvalidTimeContext{get;private set;}
  public void ThrowIfFailed(){failure?.Throw();}
  /// <summary>
  /// Rethrows an earlier callback failure before storing the new target, so a driver that has
  /// stopped reports its error rather than silently accepting targets.
  /// </summary>
  public void Steer(Vector3 target,bool move){ThrowIfFailed();destination=target;moving=move;}
  void FixedUpdate()
  {
   if(Tick==null)return;
   // Latches true if any step runs outside the fixed timestep or deltaTime differs from
   // fixedDeltaTime by more than 1e-5.
   InvalidTimeContext|=!Time.inFixedTimeStep||Mathf.Abs(Time.deltaTime-Time.fixedDeltaTime)>1e-05f;
   // FixedTicks counts only callbacks that returned normally; a throw disables the component, and
   // OnDisable then clears Tick.
   try{Tick(destination,moving);FixedTicks++;}
   catch(System.Exception exception){failure=System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception);enabled=false;}
  }
  /// <summary>
  /// With Tick cleared, FixedUpdate stays a no-op even if re-enabled until a new callback is
  /// assigned.
  /// </summary>
  void OnDisable(){Tick=null;}
 }

 [DefaultExecutionOrder(1000)]
 public sealed class PandaGroundingReviewProbe:MonoBehaviour
 {
  /// <summary>
  /// Per-panda cache: the motion owner, its skinned renderer, a reusable baked mesh, the vertex
  /// indices for each of four paws, and the colliders to raycast against.
  /// </summary>
  sealed class Actor{public BamboohushPandaMotion owner;public SkinnedMeshRenderer skin;public Mesh baked;public int[][] paws;public Collider[] supports;}
  Actor[] actors;Collider ground;float nextSample;
  /// <summary>
  /// Starts infinite and falls to the lowest vertex-to-ground gap seen across all samples;
  /// MaximumPawGap holds the highest per-paw lowest gap.
  /// </summary>
  public float MinimumClearance{get;private set;}=float.PositiveInfinity;
  public string Failure{get;private set;}public int Samples{get;private set;}
  public float MaximumPawGap{get;private set;}
  /// <summary>
  /// Must run before any sample is taken. A missing paw bone, fewer than 3 paw vertices, or a
  /// MeshCollider whose mesh differs from its MeshFilter throws out of ToArray before actors is
  /// assigned.
  /// </summary>
  public void Initialize(BamboohushPandaMotion[] residents,Collider floor)
  {
   ground=floor;actors=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(residents,a=>
   {
    var skin=a.GetComponentInChildren<SkinnedMeshRenderer>();var baked=new Mesh();skin.BakeMesh(baked,false);var weights=skin.sharedMesh.boneWeights;var vertices=baked.vertices;
    int[] pawVertices(string name)
    {
     int bone=System.Array.FindIndex(skin.bones,b=>b.name==name);if(bone<0){throw new System.InvalidOperationException("Missing native paw bone "+name);}
     // A vertex counts for a paw if any of its four influences is that bone with weight over 0.2
     // and it sits below 0.12 in the actor's local space. Example: weight 0.5 at local y 0.05
     // counts, but at y 0.3 it does not.
     int[] v=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(System.Linq.Enumerable.Range(0,weights.Length),i=>{var w=weights[i];return((w.boneIndex0==bone&&w.weight0>.2f)||(w.boneIndex1==bone&&w.weight1>.2f)||(w.boneIndex2==bone&&w.weight2>.2f)||(w.boneIndex3==bone&&w.weight3>.2f))
     &&a.transform.InverseTransformPoint(skin.transform.TransformPoint(vertices[i])).y<.12f;}));if(v.Length<3){throw new System.InvalidOperationException("Native paw surface samples missing "+name);}return v;
    }
    // The order of these names fixes the order of paws: left and R_ front, then left and R_ back.
    var paws=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(new[]{"frontleg2","R_frontleg2","backleg2","R_backleg2"},pawVertices));
    var supports=System.Linq.Enumerable.ToArray(a.SupportSurfaces);
    // Only MeshCollider supports that also carry a MeshFilter are compared; other colliders pass
    // unchecked.
    foreach(var support in supports){var mesh=support as MeshCollider;if(mesh!=null&&mesh.GetComponent<MeshFilter>()&&mesh.sharedMesh!=mesh.GetComponent<MeshFilter>().sharedMesh){throw new System.InvalidOperationException("Panda visible support/collider differs");}}return new Actor{owner=a,skin=skin,paws=paws,baked=baked,supports=supports};
   }));
  }
  void LateUpdate()
  {
   // Samples about every 0.12 s of unscaled time, skips while timeScale is 0, and stops for good
   // once Failure is set.
   if(actors==null||Time.timeScale<=0f||Time.unscaledTime<nextSample||Failure!=null){return;}nextSample=Time.unscaledTime+.12f;
   foreach(var actor in actors)
   {
    // Re-bakes into the same mesh each sample, so vertex indices chosen in Initialize stay valid.
    actor.skin.BakeMesh(actor.baked,false);var vertices=actor.baked.vertices;
    // Samples increases once per actor whose four paws all pass, so one sampling pass over two
    // pandas adds two.
    foreach(var paw in actor.paws)
    {
     float low=float.PositiveInfinity;
     foreach(var source in paw)
     {
      var p=actor.skin.transform.TransformPoint(vertices[source]);
      // The ray starts 3 above the vertex and is cast up to 8, so surfaces from 3 above to 5 below
      // the vertex are found.
      var ray=new Ray(p+Vector3.up*3f,Vector3.down);
      bool hit=false;RaycastHit best=default;
      foreach(var support in actor.supports)
      {
       if(support&&support.enabled&&support.Raycast(ray,out var candidate,8f))
       {
        // Keeps the nearest hit over all enabled supports, which on a downward ray is the topmost
        // surface.
        if(!hit||candidate.distance<best.distance){best=candidate;hit=true;}
       }
      }
      if(!hit){Failure="Actual panda paw has no ground: "+actor.owner.name;return;}
      // A positive gap means the vertex is above ground; low is the paw's lowest vertex. Example:
      // vertices at 0.03 and 0.10 give low 0.03.
      float gap=p.y-best.point.y;low=Mathf.Min(low,gap);MinimumClearance=Mathf.Min(MinimumClearance,gap);
      // One vertex more than 0.08 under the surface fails as buried; after the loop, a paw whose
      // lowest vertex is above 0.4 fails as floating.
      if(gap<-0.08f){Failure=$"Actual panda paw buried: actor={actor.owner.name} position={actor.owner.transform.position} vertex={p} clearance={gap}";return;}
     }MaximumPawGap=Mathf.Max(MaximumPawGap,low);if(low>0.4f){Failure="Actual panda paw floating: actor="+actor.owner.name+" gap="+low;return;}
    }Samples++;
   }
  }
  /// <summary>
  /// The baked meshes were created with new Mesh in Initialize, so they are destroyed here.
  /// </summary>
  void OnDestroy(){if(actors!=null){foreach(var actor in actors){Object.Destroy(actor.baked);}}}
 }

 /// <summary>
 /// The very early order lets Update and FixedUpdate record rotation and velocity before other
 /// scripts change them; the late probe at 31000 records after them.
 /// </summary>
 [DefaultExecutionOrder(-31000)]
 public sealed class LagoonveilBankEarlyProbe:MonoBehaviour
 {
  public LagoonveilBankLateProbe Late;
  void Update()
  {
   // Reads Late.Body, so Body must be assigned on the late probe.
   if(Late){Late.EarlyRotation=transform.rotation;Late.EarlyVelocity=Late.Body.linearVelocity;}
  }
  void FixedUpdate(){if(Late){Late.FixedRotation=transform.rotation;}}
 }

 [DefaultExecutionOrder(31000)]
 public sealed class LagoonveilBankLateProbe:MonoBehaviour
 {
  public Rigidbody Body;public global::FollowMyLeader Follower;
  public Quaternion EarlyRotation;public Quaternion FixedRotation;public Vector3 EarlyVelocity;
  Quaternion afterController;Quaternion previousLate;Vector3 afterVelocity;float next;bool previous;
  /// <summary>
  /// Running at order 31000, this captures the state left by other Update scripts; LateUpdate
  /// compares it with the end-of-frame state.
  /// </summary>
  void Update(){afterController=transform.rotation;afterVelocity=Body.linearVelocity;}
  void LateUpdate()
  {
   // Logs at most once every 2 real-time seconds.
   if(Time.realtimeSinceStartup>=next)
   {
    next=Time.realtimeSinceStartup+2f;var animator=GetComponent<Animator>();var target=Vector3.ProjectOnPlane(Follower.CurrentJourneyTarget-transform.position,Vector3.up);
    // controllerYawDelta spans Update scripts, lateYawDelta spans end of Update to LateUpdate, and
    // betweenFramesDelta runs from the previous LateUpdate to this frame's early rotation (0
    // before one exists). headingError is the flattened forward's angle to the target.
    Debug.Log(string.Format("LAGOONVEIL_BANK_PHASE position={0:F3} swimming={1} controllerYawDelta={2:F2} lateYawDelta={3:F2} betweenFramesDelta={4:F2} earlyVelocity={5:F3} controllerVelocity={6:F3} lateVelocity={7:F3} angularVelocity={8:F3} constraints={9} rootMotion={10} animatorDelta={11} headingError={12:F2} actorUp={13:F3}",
     transform.position,Follower.IsSharingSwimming,Quaternion.Angle(EarlyRotation,afterController),Quaternion.Angle(afterController,transform.rotation),
     previous?Quaternion.Angle(previousLate,EarlyRotation):0f,EarlyVelocity,afterVelocity,Body.linearVelocity,Body.angularVelocity,
     Body.constraints,animator?.applyRootMotion,animator?.deltaRotation.eulerAngles,Vector3.Angle(Vector3.ProjectOnPlane(transform.forward,Vector3.up),target),transform.up));
   }
   // previous marks that previousLate now holds a real rotation.
   previousLate=transform.rotation;previous=true;
  }
 }

 public sealed class CloudfernRestSites:ScriptableObject
 {
  [SerializeField]Vector3 start;[SerializeField]Vector3 rest;[SerializeField]Vector3 cue;
  public Vector3 Start{get{return start;}}public Vector3 Rest{get{return rest;}}public Vector3 Cue{get{return cue;}}
  /// <summary>
  /// Valid when every point is finite, rest is at least 40 from start horizontally (height
  /// ignored), and cue is within 12 of rest in 3D. Example: start at origin and rest (30,50,30)
  /// gives a planar distance of 42.4, which passes.
  /// </summary>
  public bool IsValid{get{bool ok=Finite(start)&&Finite(rest)&&Finite(cue);return ok&&Vector3.ProjectOnPlane(rest-start,Vector3.up).magnitude>=40f&&Vector3.Distance(cue,rest)<=12f;}}
  static bool Finite(Vector3 p){return float.IsFinite(p.x)&&float.IsFinite(p.y)&&float.IsFinite(p.z);}
 }

 public sealed class CloudfernRibbonEvidence
 {
  readonly string scope;readonly int slot;readonly int company;readonly int day;
  public int Samples{get;}public float Seconds{get;}
  internal CloudfernRibbonEvidence(string key,int saveSlot,int mask,int date,int count,float seconds)
  {scope=key;slot=saveSlot;company=mask;day=date;Samples=count;Seconds=seconds;}
  /// <summary>
  /// Accepts any later date than the recorded day and rechecks the 30-sample and 8-second minimums
  /// on the stored values.
  /// </summary>
  internal bool Matches(string key,int saveSlot,int mask,int date)
  {return key==scope&&saveSlot==slot&&mask==company&&date>=day&&CloudfernState.ValidCompany(mask)&&Samples>=30&&float.IsFinite(Seconds)&&Seconds>=8f;}
 }

 public sealed class CloudfernRibbonWorkProgress
 {
  readonly string scope;readonly int slot;readonly int company;
  /// <summary>
  /// day follows the latest accepted date, and started gates the jump check so the first sample has
  /// no previous position.
  /// </summary>
  Vector3 previousPlayer,previousGale;int day,samples;float seconds;bool started;
  public bool Failed{get;private set;}
  public float Fraction{get{return Mathf.Clamp01(seconds/8f);}}
  public CloudfernRibbonWorkProgress(string key,int saveSlot,int mask,int date)
  {
   if(string.IsNullOrEmpty(key)||date<0||!CloudfernState.ValidCompany(mask)){throw new System.ArgumentException("Actual named Gale ribbon work required");}
   scope=key;slot=saveSlot;company=mask;day=date;
  }
  public void Observe(string key,int saveSlot,int mask,int date,bool supported,Vector3 player,Vector3 gale,float elapsed)
  {
   if(Failed||Fraction>=1f)return;
   // A jump is a move of more than 8 per second plus 0.3 slack by either body. Example: elapsed
   // 0.1 allows 1.1.
   bool discontinuous=started&&(Vector3.Distance(player,previousPlayer)>8f*elapsed+.3f||Vector3.Distance(gale,previousGale)>8f*elapsed+.3f);
   // Any mismatch, an unsupported step, or elapsed outside (0, 0.5] sets Failed for good; later
   // calls return at once and Evidence returns null.
   if(key!=scope||saveSlot!=slot||mask!=company||date<day||!supported||!float.IsFinite(elapsed)||elapsed<=0f||elapsed>.5f||!Finite(player)||!Finite(gale)||discontinuous){Failed=true;return;}
   previousPlayer=player;previousGale=gale;started=true;day=date;samples++;seconds+=elapsed;
  }
  static bool Finite(Vector3 p){return float.IsFinite(p.x)&&float.IsFinite(p.y)&&float.IsFinite(p.z);}
  public CloudfernRibbonEvidence Evidence()
  {return Failed||samples<30||seconds<8f?null:new CloudfernRibbonEvidence(scope,slot,company,day,samples,seconds);}
 }

 public sealed class CloudfernPerchWorkProgress
 {
  readonly string scope;readonly int slot;readonly int company;
  int day,samples;float seconds;bool started;
  public bool Failed{get;private set;}
  public float Fraction{get{return Mathf.Clamp01(seconds/8f);}}
  /// <summary>
  /// Last accepted positions, indexed 0 player, 1 Gale, 2 Violet, matching the loop below.
  /// </summary>
  readonly Vector3[] previous=new Vector3[3];
  public CloudfernPerchWorkProgress(string key,int saveSlot,int mask,int date)
  {
   if(string.IsNullOrEmpty(key)||date<0||!CloudfernState.PerchCompany(mask)){throw new System.ArgumentException("Actual Gale/Violet work context required");}
   scope=key;slot=saveSlot;company=mask;day=date;
  }
  public void Observe(string key,int saveSlot,int mask,int date,bool supported,Vector3 player,Vector3 gale,Vector3 violet,float elapsed)
  {
   if(Failed||Fraction>=1f)return;
   if(key!=scope||saveSlot!=slot||mask!=company||date<day||!supported||!float.IsFinite(elapsed)||elapsed<=0f||elapsed>.5f){Failed=true;return;}
   for(int a=0;a<3;a++){
    var point=a==0?player:a==1?gale:violet;
    // Uses the same 8-per-second plus 0.3 jump rule as the ribbon tracker, applied to each of the
    // three points.
    if(!float.IsFinite(point.x)||!float.IsFinite(point.y)||!float.IsFinite(point.z)||started&&Vector3.Distance(point,previous[a])>8f*elapsed+.3f){Failed=true;return;}
    previous[a]=point;
   }
   started=true;day=date;samples++;seconds+=elapsed;
  }
  public CloudfernPerchEvidence Evidence()
  {return Failed||samples<30||seconds<8f?null:new CloudfernPerchEvidence(scope,slot,company,day,samples,seconds);}
 }

 public sealed class CloudfernWindCue:MonoBehaviour
 {
  [SerializeField]Transform fern;Quaternion rest;bool initialized;
  /// <summary>
  /// Oscillates between 0 and 1 with a 16-second period of Time.time. Example: at t=4, sin(π/2)=1
  /// gives 1.
  /// </summary>
  public float BreezeStrength{get{return .5f+.5f*Mathf.Sin(Time.time*Mathf.PI/8f);}}
  public Vector3 LookPoint{get{return transform.position+Vector3.up*.7f;}}
  /// <summary>
  /// Disables itself without a fern; initialized keeps OnDisable from writing a rest rotation that
  /// was never captured.
  /// </summary>
  void Awake(){if(!fern){Debug.LogError("Cloudfern wind observation requires its authored fern",this);enabled=false;return;}rest=fern.localRotation;initialized=true;}
  /// <summary>
  /// Tilts the fern about its rest-frame X axis by (strength−0.5)·8, which is −4 to +4 degrees.
  /// </summary>
  void Update(){if(fern){fern.localRotation=rest*Quaternion.AngleAxis((BreezeStrength-.5f)*8f,Vector3.right);}}
  void OnDisable(){if(initialized&&fern){fern.localRotation=rest;}}
 }

 public sealed class CloudfernWelcomeRestEvidence
 {
  readonly string scope;readonly int slot;readonly int company;readonly int day;
  public int Samples{get;}public float Seconds{get;}
  internal CloudfernWelcomeRestEvidence(string key,int saveSlot,int mask,int date,int samples,float seconds)
  {scope=key;slot=saveSlot;company=mask;day=date;Samples=samples;Seconds=seconds;}
  internal bool Matches(string key,int saveSlot,int mask,int date)
  {return key==scope&&saveSlot==slot&&mask==company&&date>=day&&CloudfernState.WelcomeCompany(mask)&&Samples>=30&&float.IsFinite(Seconds)&&Seconds>=8f;}
 }

 public sealed class CloudfernWelcomeRestProgress
 {
  readonly string scope;readonly int slot;readonly int company;readonly int count;
  int day,samples;float seconds;Vector3[] previous;
  public bool Failed{get;private set;}
  public float Fraction{get{return Mathf.Clamp01(seconds/8f);}}
  public CloudfernWelcomeRestProgress(string key,int saveSlot,int mask,int date)
  {
   if(string.IsNullOrEmpty(key)||saveSlot<0||date<0||!CloudfernState.WelcomeCompany(mask)){throw new System.ArgumentException("Gale and another returning friend required");}
   // count is the number of set bits in the low 8 bits of mask, which is the length Observe
   // expects. Example: mask 0b1011 gives 3.
   scope=key;slot=saveSlot;company=mask;day=date;for(int a=0;a<8;a++){count+=(mask>>a)&1;}
  }
  public void Observe(string key,int saveSlot,int mask,int date,Vector3[] positions,bool[] supported,float elapsed)
  {
   if(Failed||Fraction>=1f)return;
   // Both arrays must hold exactly count entries, every support flag must be true, and every
   // position must be finite.
   bool match=key==scope&&saveSlot==slot&&mask==company&&date>=day&&positions!=null&&supported!=null&&positions.Length==count&&supported.Length==count
    &&System.Linq.Enumerable.All(supported,v=>v)&&float.IsFinite(elapsed)&&elapsed>0f&&elapsed<=.5f
    &&System.Linq.Enumerable.All(positions,p=>float.IsFinite(p.x)&&float.IsFinite(p.y)&&float.IsFinite(p.z));
   for(int a=0;match&&a<count;a++){
    // Positions are compared by index, so callers must keep the same order every call; the first
    // call has no previous array and skips this.
    if(previous!=null&&Vector3.Distance(positions[a],previous[a])>8f*elapsed+.3f){match=false;}
   }
   if(!match){Failed=true;return;}
   // The clone stops a caller that reuses its array from changing the stored positions.
   previous=(Vector3[])positions.Clone();day=date;samples++;seconds+=elapsed;
  }
  public CloudfernWelcomeRestEvidence Evidence()
  {return Failed||samples<30||seconds<8f?null:new CloudfernWelcomeRestEvidence(scope,slot,company,day,samples,seconds);}
 }

 public sealed class CloudfernRestEvidence
 {
  readonly string scope;readonly int slot;readonly int company;readonly int day;
  public int Samples{get;}public float Metres{get;}public float WatchedSeconds{get;}
  internal CloudfernRestEvidence(string key,int saveSlot,int mask,int date,int count,float metres,float watched)
  {scope=key;slot=saveSlot;company=mask;day=date;Samples=count;Metres=metres;WatchedSeconds=watched;}
  /// <summary>
  /// Requires at least 40 metres travelled and 8 watched seconds, besides matching scope and a date
  /// no earlier than the recorded day.
  /// </summary>
  internal bool Matches(string key,int saveSlot,int mask,int date)
  {
   return scope==key&&slot==saveSlot&&company==mask&&date>=day&&Samples>=30
    &&float.IsFinite(Metres)&&Metres>=40f&&float.IsFinite(WatchedSeconds)&&WatchedSeconds>=8f;
  }
 }

 public sealed class CloudfernRestProgress
 {
  readonly string scope;readonly int slot;readonly int company;readonly Vector3 start;readonly Vector3 rest;
  /// <summary>
  /// The metres totals add horizontal distance only; watched, quiet and gust grow only while at the
  /// rest point and watching.
  /// </summary>
  Vector3 previousPlayer,previousGale;float playerMetres,galeMetres,watched,quiet,gust;int day,samples;bool started;
  public bool Failed{get;private set;}public bool Arrived{get;private set;}
  /// <summary>
  /// Needs arrival plus 8 watched seconds, with at least 2 of them quiet (strength ≤ 0.3) and 2
  /// gusty (≥ 0.7).
  /// </summary>
  public bool Complete{get{return!Failed&&Arrived&&watched>=8f&&quiet>=2f&&gust>=2f;}}
  public CloudfernRestProgress(string key,int saveSlot,int mask,int date,Vector3 from,Vector3 ledge)
  {
   // The 40 horizontal metres between start and ledge match the rule in
   // CloudfernRestSites.IsValid.
   if(string.IsNullOrEmpty(key)||date<0||!CloudfernState.ValidCompany(mask)||!Finite(from)||!Finite(ledge)||Planar(from,ledge)<40f){throw new System.ArgumentException("Current named rest journey required");}
   scope=key;slot=saveSlot;company=mask;day=date;start=from;rest=ledge;
  }
  static bool Finite(Vector3 p){return float.IsFinite(p.x)&&float.IsFinite(p.y)&&float.IsFinite(p.z);}
  static float Planar(Vector3 a,Vector3 b){return Vector3.ProjectOnPlane(a-b,Vector3.up).magnitude;}
  public void Observe(string key,int saveSlot,int mask,int date,Vector3 player,Vector3 gale,bool supported,bool watching,float strength,float seconds)
  {
   if(Failed||Complete)return;
   if(key!=scope||saveSlot!=slot||mask!=company||date<day||!supported||!Finite(player)||!Finite(gale)||!float.IsFinite(seconds)||seconds<=0f||seconds>.5f||!float.IsFinite(strength)||strength<0f||strength>1f){Failed=true;return;}
   day=date;
   // The first sample must put both within 9 of start horizontally; it stores positions but adds
   // no distance.
   if(!started){if(Planar(player,start)>9f||Planar(gale,start)>9f){Failed=true;return;}started=true;}
   else{
    float p=Vector3.Distance(player,previousPlayer),g=Vector3.Distance(gale,previousGale);
    // Jump tolerance is 20 per second plus 0.5 in 3D. Example: 0.25 s allows 5.5, though only the
    // horizontal part is added to the metres.
    if(p>20f*seconds+.5f||g>20f*seconds+.5f){Failed=true;return;}
    playerMetres+=Planar(player,previousPlayer);galeMetres+=Planar(gale,previousGale);
   }
   previousPlayer=player;previousGale=gale;samples++;
   // Arrived latches once there are 30 samples, both travelled 40, the player is within 5 of rest
   // and Gale within 9.
   Arrived|=samples>=30&&playerMetres>=40f&&galeMetres>=40f&&Planar(player,rest)<=5f&&Planar(gale,rest)<=9f;
   // Being off the ledge or not watching resets watched, quiet and gust to zero, so the 8 seconds
   // must be one unbroken stretch.
   if(Arrived&&Planar(player,rest)<=5f&&Planar(gale,rest)<=9f&&watching){watched+=seconds;if(strength<=.3f)quiet+=seconds;if(strength>=.7f)gust+=seconds;}
   else{watched=quiet=gust=0f;}
  }
  public CloudfernRestEvidence Evidence()
  {return Complete?new CloudfernRestEvidence(scope,slot,company,day,samples,Mathf.Min(playerMetres,galeMetres),watched):null;}
 }
}
