/*
 * Moves a frog back and forth along a bank and, when the player comes near, hops it into nearby
 * water, then hops it back to the bank once the player has left. Update drives everything: an
 * active hop is animated first, a water check runs every 0.2 seconds, and otherwise the frog
 * follows a walk-then-rest cycle between two points. The check finds a landing by sampling points
 * around the frog, reading the water height from cached world-space river triangles and the ground
 * height from a mesh collider or terrains. Each landing must also pass ClearArc, which tests the
 * same parabola that AnimateHop later flies.
 */
using UnityEngine;

namespace DradeRa.Habitats
{
    /// <summary>Walks the authored bank and creates its own restful hop only beside actual water.</summary>
    public sealed class FrogBankMotion:MonoBehaviour
    {
        /// <summary>
        /// Min(1) keeps walkSeconds above zero, so the cycle length and the local/walkSeconds
        /// division in Update never hit zero.
        /// </summary>
        [SerializeField,Min(1)]float walkSeconds=4f,restSeconds=4f,alertDistance=4f;
        [SerializeField,Min(.2f)]float hopSeconds=.65f;
        [SerializeField,Min(.1f)]float hopHeight=.45f;
        [SerializeField,Min(.5f)]float maximumEscapeDistance=4.5f;
        [SerializeField]Vector3 firstPoint,secondPoint;
        [SerializeField]float phase;
        [SerializeField,Tooltip("The local river surface used to choose an actual water landing.")]MeshFilter riverSurface;
        [SerializeField,Tooltip("Optional mesh terrain for streamed island ponds.")]MeshCollider groundSurface;

        Animator animator;
        Transform player;
        Vector3[] waterVertices;
        int[] waterTriangles;
        Vector3 hopStart,hopEnd,bankReturn;
        float hopDuration,hopTime,nextCheck,walkClock,waterSince;
        bool wasWalking,hopping,inWater,returning;
        public bool IsHopping=>hopping;
        public bool IsInWater=>inWater;

        /// <summary>
        /// The phase offset is copied into walkClock only in Awake.
        /// </summary>
        public void Configure(Vector3 first,Vector3 second,float offset)
        {
            firstPoint=first;
            secondPoint=second;
            phase=offset;
        }

        public void ConfigurePond(MeshFilter water,MeshCollider ground)
        {
            riverSurface=water;
            groundSurface=ground;
        }

        void Awake()
        {
            animator=GetComponentInChildren<Animator>();
            // Without an animator the component disables itself, so Update never runs against a
            // null animator.
            if(!animator)
            {
                Debug.LogError("Frog requires an animator",this);
                enabled=false;
                return;
            }
            // The clip stays frozen until SetWalking starts it.
            animator.speed=0;
            walkClock=phase;
            ResolveRiver();
        }

        void ResolveRiver()
        {
            if(!riverSurface)
            {
                // Falls back to a scene object at a fixed hierarchy path when no river surface was
                // assigned.
                GameObject river=GameObject.Find("Generated/Water/Stream Currents/River Water 01");
                if(river){riverSurface=river.GetComponent<MeshFilter>();}
            }
            if(riverSurface&&riverSurface.sharedMesh)
            {
                waterVertices=riverSurface.sharedMesh.vertices;
                // Vertices are converted to world space once, so WaterHeight can compare them
                // directly with world positions.
                for(int i=0;i<waterVertices.Length;i++){waterVertices[i]=riverSurface.transform.TransformPoint(waterVertices[i]);}
                waterTriangles=riverSurface.sharedMesh.triangles;
            }
        }

        void Update()
        {
            if(hopping){AnimateHop();return;}
            // A check that starts a hop returns at once, so the walk code doesn't overwrite the
            // hop's start pose in the same frame.
            if(Time.time>=nextCheck){CheckSurroundingWater();if(hopping){return;}}
            if(inWater){return;}
            walkClock+=Time.deltaTime;
            float cycle=walkSeconds+restSeconds;
            // Runs over two cycles: the first half goes from firstPoint to secondPoint and the
            // second half goes back. With walk 4 and rest 4, a clock of 10 gives local 10, which
            // is marked returned and becomes 2, so the frog walks halfway from secondPoint to
            // firstPoint.
            float local=Mathf.Repeat(walkClock,cycle*2);
            bool returned=local>=cycle;
            if(returned){local-=cycle;}
            bool walking=local<walkSeconds;
            Vector3 start=returned?secondPoint:firstPoint,end=returned?firstPoint:secondPoint;
            transform.position=Vector3.Lerp(start,end,Mathf.Clamp01(local/walkSeconds));
            // While resting, the heading is start-end, so the frog turns to face the leg it will
            // walk next.
            Vector3 heading=walking?end-start:start-end;heading.y=0;
            if(heading.sqrMagnitude>.001f){transform.rotation=Quaternion.RotateTowards(transform.rotation,Quaternion.LookRotation(heading),90*Time.deltaTime);}
            SetWalking(walking);
        }

        void SetWalking(bool walking)
        {
            // The clip restarts from frame 0 only when the walking state changes.
            if(walking!=wasWalking){animator.Play("Bank Walk",0,0);}
            animator.speed=walking?2/walkSeconds:0;
            wasWalking=walking;
        }

        void BeginHop(Vector3 landing,bool returnToBank)
        {
            hopStart=transform.position;hopEnd=landing;hopTime=0;
            // A hop lasts at least hopSeconds and otherwise covers 4 units per second; a 4-unit
            // hop takes 1 second instead of 0.65.
            hopDuration=Mathf.Max(hopSeconds,Vector3.Distance(hopStart,hopEnd)/4);
            hopping=true;returning=returnToBank;
            Vector3 direction=landing-hopStart;direction.y=0;
            if(direction.sqrMagnitude>.001f){transform.rotation=Quaternion.LookRotation(direction);}
            animator.Play("Bank Walk",0,0);
            animator.speed=1/hopDuration;
            // Setting this makes the SetWalking(false) call at landing register as a change.
            wasWalking=true;
        }

        void AnimateHop()
        {
            hopTime+=Time.deltaTime;float t=Mathf.Clamp01(hopTime/hopDuration);
            // Adds a parabola that is zero at both ends and peaks at hopHeight when t is 0.5.
            transform.position=Vector3.Lerp(hopStart,hopEnd,t)+Vector3.up*(4*hopHeight*t*(1-t));
            if(t<1){return;}
            hopping=false;inWater=!returning;waterSince=Time.time;SetWalking(false);
            // Landing back on the bank restarts the walk at firstPoint, which is where bankReturn
            // points.
            if(returning){walkClock=0;}
        }

        void CheckSurroundingWater()
        {
            nextCheck=Time.time+.2f;
            if(waterVertices==null){ResolveRiver();}
            if(!player){GameObject target=GameObject.FindGameObjectWithTag("Player");if(target){player=target.transform;}}
            if(!player){return;}
            float distance=Vector3.Distance(player.position,transform.position);
            if(!inWater&&distance<alertDistance&&TryWaterLanding(out Vector3 landing))
            {
                bankReturn=firstPoint;
                BeginHop(landing,false);
            }
            else if(inWater&&distance>alertDistance*1.75f&&Time.time-waterSince>5&&ClearArc(bankReturn))
            {
                BeginHop(bankReturn,true);
            }
        }

        bool TryWaterLanding(out Vector3 landing)
        {
            landing=default;
            if(waterVertices==null){return false;}
            // Points away from the player in the horizontal plane; if the player stands exactly on
            // the frog, the frog's forward is used.
            Vector3 away=transform.position-player.position;away.y=0;
            if(away.sqrMagnitude<.001f){away=transform.forward;}
            away.Normalize();
            float best=float.NegativeInfinity;
            // Samples from 0.75 up to maximumEscapeDistance in 0.25 steps, across 16 directions
            // 22.5 degrees apart.
            for(float distance=.75f;distance<=maximumEscapeDistance;distance+=.25f)
            {
                for(int slice=0;slice<16;slice++)
                {
                    Vector3 direction=Quaternion.Euler(0,slice*22.5f,0)*away;
                    Vector3 candidate=transform.position+direction*distance;
                    // A candidate is kept only where the water is at least 0.18 deeper than the
                    // ground.
                    if(!WaterHeight(candidate,out float water)||!GroundHeight(candidate,out float ground)||ground>water-.18f)
                    {
                        continue;
                    }
                    candidate.y=water-.1f;
                    // Straight away at 0.75 scores 2-0.15=1.85; sideways at the same distance
                    // scores -0.15, so fleeing directly and near wins.
                    float score=Vector3.Dot(direction,away)*2-distance*.2f;
                    // The costly arc test runs only for a candidate that would become the new
                    // best.
                    if(score>best&&ClearArc(candidate))
                    {
                        best=score;
                        landing=candidate;
                    }
                }
            }
            // Still negative infinity means no candidate was accepted.
            return!float.IsNegativeInfinity(best);
        }

        bool ClearArc(Vector3 end)
        {
            Vector3 start=transform.position;
            for(int step=1;step<=12;step++)
            {
                float t=step/12f;
                Vector3 position=Vector3.Lerp(start,end,t)+Vector3.up*(4*hopHeight*t*(1-t));
                // Fails if any of the 12 samples dips more than 0.02 below the ground.
                if(GroundHeight(position,out float ground)&&position.y<ground-.02f){return false;}
                // The sphere is lifted by its radius, so it rests on the sample point.
                Collider[] colliders=Physics.OverlapSphere(position+Vector3.up*.16f,.16f,~0,QueryTriggerInteraction.Ignore);
                foreach(Collider candidate in colliders)
                {
                    // Terrain, the pond ground mesh and the frog's own children don't count as
                    // blockers.
                    if(!(candidate is TerrainCollider)&&candidate!=groundSurface&&!candidate.transform.IsChildOf(transform)){return false;}
                }
            }
            return true;
        }

        bool GroundHeight(Vector3 point,out float height)
        {
            height=float.NegativeInfinity;
            // The ray starts 100 above the point and reaches 200, covering ground up to 100 below
            // it.
            if(groundSurface&&groundSurface.Raycast(new Ray(point+Vector3.up*100,Vector3.down),out RaycastHit hit,200))
            {
                height=hit.point.y;
                return true;
            }
            foreach(Terrain terrain in Terrain.activeTerrains)
            {
                // Terrains are used only in this object's scene and only where the point lies
                // within their XZ bounds; where several overlap, the highest sample wins.
                if(terrain.gameObject.scene!=gameObject.scene){continue;}
                Vector3 local=point-terrain.transform.position,size=terrain.terrainData.size;
                if(local.x<0||local.z<0||local.x>size.x||local.z>size.z){continue;}
                height=Mathf.Max(height,terrain.SampleHeight(point)+terrain.transform.position.y);
            }
            return !float.IsNegativeInfinity(height);
        }

        bool WaterHeight(Vector3 p,out float height)
        {
            for(int i=0;i<waterTriangles.Length;i+=3)
            {
                Vector3 a=waterVertices[waterTriangles[i]],b=waterVertices[waterTriangles[i+1]],c=waterVertices[waterTriangles[i+2]];
                // This is the barycentric test in the XZ plane, and triangles that are flat in XZ
                // are skipped. The first triangle that holds the point gives the interpolated
                // water height.
                float denominator=(b.z-c.z)*(a.x-c.x)+(c.x-b.x)*(a.z-c.z);
                if(Mathf.Abs(denominator)<.00001f){continue;}
                float wa=((b.z-c.z)*(p.x-c.x)+(c.x-b.x)*(p.z-c.z))/denominator;
                float wb=((c.z-a.z)*(p.x-c.x)+(a.x-c.x)*(p.z-c.z))/denominator;
                if(wa>=0&&wb>=0&&wa+wb<=1){height=wa*a.y+wb*b.y+(1-wa-wb)*c.y;return true;}
            }
            height=0;
            return false;
        }
    }
}
