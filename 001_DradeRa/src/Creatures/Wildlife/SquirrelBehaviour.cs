/*
 * Drives a squirrel that wanders near its starting point on the NavMesh, runs to a refuge when
 * threatened, climbs that refuge's surface route, perches, and climbs back down once it has been
 * safe for a while. Update senses threat, adjusts need levels, asks WildlifeDecision for a
 * behaviour, and then either waits out a timed pose, holds a perch, picks a new ground route every
 * 0.4 seconds, or advances along the current route through Move. The route, waypoint, refuge and
 * the surfaceRoute and descending flags are shared state that Update, Move and BeginDescent all
 * read and rewrite.
 */
using UnityEngine;
using UnityEngine.AI;
namespace DradeRa.Creatures.Wildlife
{
    [RequireComponent(typeof(WildlifeAnimation))]
    public sealed class SquirrelBehaviour : MonoBehaviour
    {
        [SerializeField][Min(.1f)]private float groundSpeed=2.4f,climbSpeed=1.2f;
        [SerializeField][Min(1f)]private float homeRadius=8f,refugeSearchRadius=20f,safeSeconds=8f;
        [SerializeField]private bool logTransitions;
        public WildlifeBehaviour Behaviour{get;private set;}
        public WildlifeMotion Motion{get;private set;}
        public WildlifeRefuge Refuge=>refuge;
        /// <summary>
        /// Hunger, curiosity and fatigue stay clamped to 0..1. The threat value decays at 0.12 per
        /// second unless a stronger reading replaces it. Once the squirrel is on a surface route,
        /// surfacePoints and surfaceNormals keep the full climb route for the later descent.
        /// </summary>
        WildlifeAnimation presentation;WildlifeRefuge refuge;NavMeshPath path,stepPath;Vector3 home,threatPosition;Vector3[] route;Vector3[] routeNormals;int waypoint;int retreatFromIndex;float hunger=.30f,curiosity=.50f,fatigue=.40f,threat,nextDecision,safeTime,transitionTime;bool surfaceRoute,descending;Vector3 segmentStart,segmentStartUp;
        const float SurfaceTurnDegreesPerSecond=180f;Vector3[] surfacePoints;Vector3[] surfaceNormals;
        void Start()
        {
            presentation=GetComponent<WildlifeAnimation>();
            // All nine motions must be present, or the component disables itself before home and
            // the paths are set, so Update never runs with a partial animation set.
            foreach(var value in new[]{WildlifeMotion.GroundIdle,WildlifeMotion.GroundRun,WildlifeMotion.ClimbEnter,WildlifeMotion.ClimbLoop,WildlifeMotion.ClimbExit,WildlifeMotion.BranchMove,WildlifeMotion.BranchSit,WildlifeMotion.BranchLook,WildlifeMotion.Descend})if(!presentation.HasState(value)){Debug.LogError($"{name}: missing squirrel animation {value}; refusing incomplete integration.",this);enabled=false;return;}home=transform.position;path=new NavMeshPath();stepPath=new NavMeshPath();SetMotion(WildlifeMotion.GroundIdle);
        }
        void Update()
        {
            // The step is capped at 0.05 s, so a long frame moves the squirrel at most 0.12 m on
            // the ground at default speed. Safe time builds up only while the decayed threat stays
            // below 0.1.
            float dt=Mathf.Min(Time.deltaTime,.05f);var threat=WildlifeThreat.Sense(transform.position,out var residentMarker);if(threat>0)threatPosition=residentMarker;this.threat=Mathf.Max(threat,this.threat-dt*.12f);safeTime=this.threat<.1f?safeTime+dt:0;
            // Foraging while stationary lowers hunger, and exploring along a route lowers
            // curiosity. Any stationary time lowers fatigue. Entering Flee on the ground forces an
            // immediate decision.
            hunger=Mathf.Clamp01(hunger+dt*(Behaviour==WildlifeBehaviour.Forage&&route==null?-.15f:.015f));curiosity=Mathf.Clamp01(curiosity+dt*(Behaviour==WildlifeBehaviour.Explore&&route!=null?-.10f:.020f));fatigue=Mathf.Clamp01(fatigue+dt*(route==null?-.09f:.025f));var previous=Behaviour;Behaviour=WildlifeDecision.Choose(this.threat,hunger,curiosity,fatigue,surfaceRoute&&route==null&&!descending);if(Behaviour==WildlifeBehaviour.Flee&&previous!=Behaviour&&!surfaceRoute){if(!refuge)route=null;nextDecision=Time.time;}
            if(surfaceRoute){if(!refuge||!refuge.isActiveAndEnabled||!refuge.Valid){if(!descending)BeginDescent();}}
            // Descent index i targets surface index from−i, so turning back up aims one point
            // higher. With from=5 and waypoint=2 (heading to surface point 3), the new waypoint is
            // 4.
            if(descending&&threat>=.25f&&refuge&&refuge.Valid&&refuge.isActiveAndEnabled){waypoint=Mathf.Clamp(retreatFromIndex-waypoint+1,1,surfacePoints.Length-1);route=surfacePoints;routeNormals=surfaceNormals;descending=false;transitionTime=0f;BeginSegment();}
            // During a ClimbEnter or ClimbExit pause, movement continues with the pose kept, and
            // all decisions are skipped.
            if(transitionTime>0){transitionTime-=dt;if(route!=null)Move(dt,retainTransitionPose:true);return;}
            // Perched: the squirrel descends after safeSeconds without threat; otherwise it sits
            // or looks, turning to stand on the last point's normal.
            if(surfaceRoute&&route==null){if(safeTime>=safeSeconds)BeginDescent();else{SetMotion(this.threat>=.1f?WildlifeMotion.BranchLook:WildlifeMotion.BranchSit);var normal=surfaceNormals[^1];var fwd=Vector3.ProjectOnPlane(transform.forward,normal);if(fwd.sqrMagnitude>.001f)transform.rotation=Quaternion.RotateTowards(transform.rotation,Quaternion.LookRotation(fwd,normal),240f*dt);}return;}
            // When fleeing without a refuge, it selects one and routes to its ground point. If no
            // refuge is found, it flees by wandering away from the threat.
            if(Time.time>=nextDecision&&!surfaceRoute){nextDecision=Time.time+.4f;if(Behaviour==WildlifeBehaviour.Flee&&!refuge){refuge=WildlifeRefuge.Select(this,transform.position,threatPosition,true,refugeSearchRadius,heightPreference:3f,coverPreference:4f,path:path);if(refuge){if(!GroundRoute(refuge.Ground))ReleaseRefuge();}else if(route==null)Wander(true);}else if(route==null&&!refuge){if(Behaviour==WildlifeBehaviour.Idle||Behaviour==WildlifeBehaviour.Forage){SetMotion(WildlifeMotion.GroundIdle);nextDecision=Time.time+2f;}else Wander(false);}}
            if(route==null)return;Move(dt);
        }
        void BeginSegment(){segmentStart=transform.position;segmentStartUp=transform.up;}
        void Move(float dt,bool retainTransitionPose=false)
        {
            // On a surface route, every waypoint before the last two uses ClimbLoop and the last
            // two use BranchMove.
            var target=route[waypoint];var delta=target-transform.position;bool lowCanopy=surfaceRoute&&waypoint<route.Length-2;var motion=!surfaceRoute?WildlifeMotion.GroundRun:descending?WildlifeMotion.Descend:lowCanopy?WildlifeMotion.ClimbLoop:WildlifeMotion.BranchMove;if(!retainTransitionPose)SetMotion(motion);var destination=Vector3.MoveTowards(transform.position,target,(surfaceRoute?climbSpeed:groundSpeed)*dt);
            // A ground step that crosses a NavMesh edge is still allowed if a near-straight path
            // reaches the same point.
            bool blocked=!surfaceRoute&&NavMesh.Raycast(transform.position,destination,out _,NavMesh.AllAreas)&&!HasShortGroundConnection(destination);
            if(blocked)
            {
                route=null;ReleaseRefuge();SetMotion(WildlifeMotion.GroundIdle);return;
            }
            if(delta.sqrMagnitude>.0001f){
                // The up vector blends from the segment's starting up to the target waypoint's
                // normal, with progress eased by SmoothStep.
                var surfaceNormal=Vector3.up;if(surfaceRoute&&routeNormals!=null){var total=Vector3.Distance(segmentStart,target);float t=total>.0001f?1f-Vector3.Distance(destination,target)/total:1f;surfaceNormal=Vector3.Slerp(segmentStartUp,routeNormals[waypoint],Mathf.SmoothStep(0,1,t));}
                var forward=Vector3.ProjectOnPlane(delta,surfaceNormal);if(forward.sqrMagnitude>.00001f)transform.rotation=Quaternion.RotateTowards(transform.rotation,Quaternion.LookRotation(forward,surfaceNormal),(surfaceRoute?SurfaceTurnDegreesPerSecond:360f)*dt);
            }
            // When the ground route ends at a valid refuge, climbing starts toward surface index 1
            // after a 0.25 s ClimbEnter pause. Reaching the second-to-last point upward plays
            // ClimbExit. A finished climb leaves the squirrel perched. Finishing a descent or a
            // ground route resets it to ground idle, releases the refuge and waits 2 seconds.
            transform.position=destination;if((destination-target).sqrMagnitude>.0001f)return;waypoint++;BeginSegment();if(waypoint<route.Length){if(surfaceRoute&&!descending&&waypoint==route.Length-2){SetMotion(WildlifeMotion.ClimbExit);transitionTime=.25f;}return;}route=null;if(!surfaceRoute&&refuge&&refuge.Valid&&refuge.isActiveAndEnabled){surfacePoints=refuge.Route();surfaceNormals=refuge.RouteNormals();route=surfacePoints;routeNormals=surfaceNormals;waypoint=1;surfaceRoute=true;BeginSegment();SetMotion(WildlifeMotion.ClimbEnter);transitionTime=.25f;return;}if(surfaceRoute&&!descending){SetMotion(threat>=.1f?WildlifeMotion.BranchLook:WildlifeMotion.BranchSit);return;}surfaceRoute=descending=false;ReleaseRefuge();SetMotion(WildlifeMotion.GroundIdle);nextDecision=Time.time+2f;
        }
        /// <summary>
        /// Accepts the step only if the NavMesh path is complete, ends within 1 cm of the target,
        /// and is no more than 1 cm longer than the straight line.
        /// </summary>
        bool HasShortGroundConnection(Vector3 next)
        {
            if(!NavMesh.CalculatePath(transform.position,next,NavMesh.AllAreas,stepPath)||stepPath.status!=NavMeshPathStatus.PathComplete)return false;
            var corners=stepPath.corners;if(corners.Length==0||Vector3.Distance(corners[^1],next)>.01f)return false;
            float length=Vector3.Distance(transform.position,corners[0]);for(int i=1;i<corners.Length;i++)length+=Vector3.Distance(corners[i-1],corners[i]);
            return length<=Vector3.Distance(transform.position,next)+.01f;
        }
        /// <summary>
        /// Starts from the last reached surface point, or from the top when perched, and copies
        /// points and normals in reverse so the route ends at surface point 0.
        /// </summary>
        void BeginDescent(){if(surfacePoints==null)return;int from=route!=null?Mathf.Clamp(waypoint-1,0,surfacePoints.Length-1):surfacePoints.Length-1;retreatFromIndex=from;route=new Vector3[from+1];routeNormals=new Vector3[from+1];for(int i=0;i<=from;i++){route[i]=surfacePoints[from-i];routeNormals[i]=surfaceNormals[from-i];}waypoint=0;descending=true;BeginSegment();SetMotion(WildlifeMotion.Descend);}
        bool GroundRoute(Vector3 target)
        {
            // Index 0 of the path's corners is the current position, so movement begins at corner
            // 1. Ground routes carry no normals, which keeps the up vector world-up.
            if(!NavMesh.CalculatePath(transform.position,target,NavMesh.AllAreas,path)||path.status!=NavMeshPathStatus.PathComplete||path.corners.Length<2)return false;route=path.corners;routeNormals=null;waypoint=1;return true;
        }
        void Wander(bool fleeing)
        {
            // Tries eight random points within homeRadius of the start position, snapped to the
            // NavMesh within 0.5 m. When fleeing, a point is rejected unless it lies farther from
            // the threat than the squirrel does now. If every try fails, the squirrel idles for 2
            // seconds.
            for(int i=0;i<8;i++){var offset=Random.insideUnitCircle*homeRadius;var candidate=home+new Vector3(offset.x,0,offset.y);if(fleeing&&(candidate-threatPosition).sqrMagnitude<=(transform.position-threatPosition).sqrMagnitude)continue;if(NavMesh.SamplePosition(candidate,out var hit,.5f,NavMesh.AllAreas)&&GroundRoute(hit.position))return;}
            SetMotion(WildlifeMotion.GroundIdle);nextDecision=Time.time+2f;
        }
        void SetMotion(WildlifeMotion value)
        {
            if(logTransitions&&Motion!=value)Debug.Log($"WILDLIFE {name} behaviour={Behaviour} motion={value}",this);
            Motion=value;presentation.Present(value);
        }
        void ReleaseRefuge(){if(refuge)refuge.Release(this);refuge=null;}
        /// <summary>
        /// Frees the claimed refuge. If the squirrel is on a surface route and not yet descending,
        /// a descent route is prepared so that Update, once running again, takes it back down.
        /// </summary>
        void OnDisable()
        {
            ReleaseRefuge();
            if(surfaceRoute&&!descending)BeginDescent();
        }
    }
}
