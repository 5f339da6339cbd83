/*
 * Drives eyeballs and eyelid blend shapes late in the frame, after animation has posed the head.
 * Configure must run first: it records gazeRoot's offset from the head bone and each eye's neutral
 * local rotation. LateUpdate looks up the player and camera once a second and rolls a random
 * glance every 2.5–4.5 seconds. It picks a target: a preview override first, then the player
 * within 12 units and roughly 60 degrees ahead, then the camera, then the glance. It then either
 * applies 2D angles directly (ApplyPose) or aims both eyes at a converging world point
 * (ApplyFocus). In both cases closure pulls the eyes toward rest and sets the first blend shape.
 */
using System;
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>Keeps Dragonette side-oriented eyes locked to a skeletal head bone in late animation.</summary>
    [DefaultExecutionOrder(220)]
    public sealed class DragonetteGazeAnimator : MonoBehaviour
    {
        [SerializeField] private DragonetteEyeAnimator blink;
        [SerializeField] private Transform gazeReference;
        [SerializeField] private Transform head;
        [SerializeField] private Transform gazeRoot;
        [SerializeField] private Vector3 headLocalPosition;
        [SerializeField] private Quaternion headLocalRotation;
        [SerializeField] private Transform[] eyeballs;
        /// <summary>
        /// Indexed in parallel with eyeballs and filled by Configure.
        /// </summary>
        [SerializeField] private Quaternion[] neutralRotations;
        [SerializeField] private SkinnedMeshRenderer[] eyelids;
        private Transform player;
        private Collider playerCollider;
        private float reacquireAt, glanceAt;
        private Vector2 glance, current;
        /// <summary>
        /// When this is set and previewTarget is not, LateUpdate takes the 2D ApplyPose path and
        /// skips world focus.
        /// </summary>
        private Vector2? preview;
        /// <summary>Last clamped normalized gaze used by side-oriented rendering.</summary>
        public Vector2 Gaze => current;
        public void SetPreviewGaze(Vector2? value) { preview = value; }
        public void SetPreviewTarget(Vector3? point) { previewTarget = point; }
        private System.Random random;
        private Camera attentionCamera;
        private Vector3? previewTarget;
        private Vector3 focusPoint;
        private bool hasFocus;
        /// <summary>
        /// Caps how far each eye turns inward. The focus distance is never shorter than the
        /// distance at which each eye would turn by this angle.
        /// </summary>
        private const float MaxConvergenceDegrees = 4f;
        /// <summary>
        /// headBone, root and eyes must be non-null. The root's offset from the head is captured in
        /// the current pose, and FollowHead keeps that relation every frame.
        /// </summary>
        public void Configure(DragonetteEyeAnimator eyeBlink, Transform reference, Transform[] eyes, SkinnedMeshRenderer[] lids, Transform headBone, Transform root)
        {
            head = headBone; gazeRoot = root;
            headLocalPosition = head.InverseTransformPoint(root.position);
            headLocalRotation = Quaternion.Inverse(head.rotation) * root.rotation;
            blink = eyeBlink; gazeReference = reference; eyeballs = eyes; eyelids = lids;
            neutralRotations = new Quaternion[eyes.Length];
            for (int i=0;i<eyes.Length;i++) neutralRotations[i]=eyes[i].localRotation;
        }

        /// <summary>
        /// Reseeds from the entity id so separate instances glance differently. Zeroing both timers
        /// makes the first LateUpdate refresh targets and roll a glance, and clearing hasFocus
        /// makes the first focus snap instead of easing.
        /// </summary>
        private void OnEnable() { random=new System.Random(GetEntityId().GetHashCode()*7919); glanceAt=0f; reacquireAt=0f; current=Vector2.zero; hasFocus=false; }

        private void LateUpdate()
        {
            if (!blink || !gazeReference) return;
            // The tag lookup runs at most once a second. A failed lookup keeps the previously
            // found player.
            if (Time.time >= reacquireAt)
            {
                reacquireAt = Time.time + 1f;
                var found=GameObject.FindGameObjectWithTag("Player");
                if (found) { player=found.transform; playerCollider=found.GetComponent<Collider>(); }
                attentionCamera=Camera.main;
            }
            if (Time.time >= glanceAt)
            {
                glanceAt = Time.time + 2.5f + (float)random.NextDouble()*2f;
                // Glance offsets lie in [-0.55, 0.55) horizontally and [-0.3, 0.3) vertically, in
                // normalized gaze units.
                glance = new Vector2((float)random.NextDouble()*1.1f-.55f, (float)random.NextDouble()*.6f-.3f);
            }
            Vector2 target = glance; Vector3? targetPoint = null;
            // Skips a player that is this object or shares its hierarchy, so the eyes never track
            // their own carrier or rider.
            if (player && player != transform && !player.IsChildOf(transform) && !transform.IsChildOf(player))
            {
                var point=playerCollider?playerCollider.bounds.center:player.position+Vector3.up*.6f;
                var local=gazeReference.InverseTransformDirection(point-gazeReference.position);
                // 144 is 12 squared, so the player must be within 12 units. They must also be in
                // front (z > 0) and within about 1.05 radians (about 60 degrees) to either side.
                if (local.sqrMagnitude < 144f && local.z > 0f && Mathf.Abs(Mathf.Atan2(local.x,local.z)) < 1.05f)
                {
                    targetPoint = point;
                    // Dividing the angle by 0.2 rad makes 1 unit equal 0.2 rad (11.46 degrees). A
                    // player 0.1 rad to the right gives x = 0.5.
                    target = new Vector2(Mathf.Atan2(local.x,local.z)/.2f, Mathf.Atan2(local.y,new Vector2(local.x,local.z).magnitude)/.2f);
                }
            }
            // The camera only supplies a focus point, while the 2D target stays the random glance.
            if (!targetPoint.HasValue && attentionCamera)
            {
                var local=gazeReference.InverseTransformDirection(attentionCamera.transform.position-gazeReference.position);
                if (local.sqrMagnitude < 144f && local.z > 0f && Mathf.Abs(Mathf.Atan2(local.x,local.z)) < 1.05f)
                    targetPoint = attentionCamera.transform.position;
            }
            target = preview ?? target;
            // Clamps to ±1, then scales toward zero as closure rises, so fully closed eyes centre.
            target = new Vector2(Mathf.Clamp(target.x,-1f,1f),Mathf.Clamp(target.y,-1f,1f)) * (1f-blink.Closure);
            // Frame-rate-independent easing at rate 8 per second. At 60 fps each frame covers
            // about 12.5% of the remaining gap.
            current = Vector2.Lerp(current,target,1f-Mathf.Exp(-8f*Time.deltaTime));
            if (preview.HasValue && !previewTarget.HasValue) { ApplyPose(blink.Closure,current); return; }
            FollowHead();
            // 11.46 degrees per unit matches the 0.2 rad scale. The fallback point lies 20 units
            // ahead along the smoothed gaze.
            var object_rotation=Quaternion.Euler(-current.y*11.46f,current.x*11.46f,0f);
            var conversational=gazeReference.position+gazeReference.rotation*object_rotation*Vector3.forward*20f;
            var target_point=previewTarget ?? targetPoint ?? conversational;
            // Easing starts only after the first focus, which snaps.
            focusPoint=hasFocus?Vector3.Lerp(focusPoint,target_point,1f-Mathf.Exp(-8f*Time.deltaTime)):target_point; hasFocus=true;
            ApplyFocus(blink.Closure,focusPoint);
        }

        private void FollowHead()
        {
            // Animation moves the head every frame, so the recorded offset is re-applied here.
            if (head && gazeRoot) gazeRoot.SetPositionAndRotation(head.TransformPoint(headLocalPosition),head.rotation*headLocalRotation);
        }

        public void ApplyFocus(float closure,Vector3 target)
        {
            FollowHead();
            // Needs at least two eyes, and only the first two define the centre.
            if (eyeballs==null || eyeballs.Length<2 || !gazeReference) return;
            var centre=(eyeballs[0].position+eyeballs[1].position)*.5f;
            var local=gazeReference.InverseTransformDirection(target-centre);
            // The distance floor is the eye spacing divided by 2·tan(4°). An eye spacing of 0.1
            // gives about 0.715.
            float targetDistance=Mathf.Max(local.magnitude,Vector3.Distance(eyeballs[0].position,eyeballs[1].position)/(2f*Mathf.Tan(MaxConvergenceDegrees*Mathf.Deg2Rad)));
            // Yaw and pitch are clamped to ±11.46 degrees, the same range as the 2D path.
            float yaw=Mathf.Clamp(Mathf.Atan2(local.x,local.z)*Mathf.Rad2Deg,-11.46f,11.46f);
            float pitch=Mathf.Clamp(Mathf.Atan2(local.y,new Vector2(local.x,local.z).magnitude)*Mathf.Rad2Deg,-11.46f,11.46f);
            var focus=centre+gazeReference.rotation*Quaternion.Euler(-pitch,yaw,0f)*Vector3.forward*targetDistance;
            for (int i=0;i<eyeballs.Length;i++) {
                var eye=eyeballs[i]; if(!eye)continue;
                // The rest orientation is rebuilt from the parent's current world rotation, so it
                // follows the animated head.
                var restParent=eye.parent.rotation*neutralRotations[i];
                var currentDirection=(focus-centre).normalized;
                var focussedDirection=(focus-eye.position).normalized;
                var axis=Vector3.Cross(currentDirection,focussedDirection).normalized;
                // Turn from the shared gaze direction to this eye's own line to the focus.
                var convergence=Quaternion.AngleAxis(Vector3.Angle(currentDirection,focussedDirection),axis);
                var pose=Quaternion.AngleAxis(yaw,gazeReference.up)*Quaternion.AngleAxis(-pitch,gazeReference.right);
                var aimed=convergence*pose*restParent;
                // Closure 1 returns the eye fully to rest.
                eye.rotation=Quaternion.Slerp(aimed,restParent,Mathf.Clamp01(closure));
            }
            // Blend shape 0 is driven from 0 (open) to 100 (closed).
            foreach(var lid in eyelids) if(lid)lid.SetBlendShapeWeight(0,Mathf.Clamp01(closure)*100f);
        }

        public void ApplyPose(float closure, Vector2 gaze)
        {
            FollowHead();
            closure = Mathf.Clamp01(closure); gaze=new Vector2(Mathf.Clamp(gaze.x,-1,1),Mathf.Clamp(gaze.y,-1,1));
            for (int i=0;i<eyeballs.Length;i++)
                if (eyeballs[i]) eyeballs[i].localRotation = neutralRotations[i]*Quaternion.Euler(-gaze.y*.2f*Mathf.Rad2Deg,gaze.x*.2f*Mathf.Rad2Deg,0f);
            foreach(var lid in eyelids) if(lid)lid.SetBlendShapeWeight(0,closure*100f);
        }
        /// <summary>
        /// Leaves the eyes open and centred when disabled. The null check covers components that
        /// were never configured.
        /// </summary>
        private void OnDisable() { if(eyeballs!=null && eyelids!=null) ApplyPose(0f,Vector2.zero); }
    }
}
