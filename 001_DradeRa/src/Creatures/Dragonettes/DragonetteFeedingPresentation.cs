/*
 * Feeds an eater a cooked fish as a short coroutine scene. TryPlay reuses or adds one component on
 * the eater and starts Play. Play spawns a primitive fish near the giver, turns the eater toward
 * the giver while carrying the fish to its mouth, and runs a chewing wobble while the fish
 * shrinks. It then destroys the fish and drops a bone shape on the ground. The playing flag is
 * raised when Play starts and lowered only after its final wait, so a second TryPlay on the same
 * eater is refused meanwhile.
 */
using System.Collections;
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>Visibly feeds a Dragonette a cooked fish and leaves temporary fish bones on the ground.</summary>
    [DisallowMultipleComponent]
    public sealed class DragonetteFeedingPresentation : MonoBehaviour
    {
        private const float OfferSeconds = .75f;
        private const float EatingSeconds = .65f;
        private bool playing;
        public bool IsPlaying => playing;

        /// <summary>
        /// Returns false if either transform is null or this eater is already feeding. Otherwise
        /// the component is added on first use and the coroutine runs on the eater's own component.
        /// </summary>
        public static bool TryPlay(Transform eater, Transform giver)
        {
            if (eater == null || giver == null) return false;
            var presentation = eater.GetComponent<DragonetteFeedingPresentation>();
            if (presentation == null) presentation = eater.gameObject.AddComponent<DragonetteFeedingPresentation>();
            if (presentation.playing) return false;
            presentation.StartCoroutine(presentation.Play(giver));
            return true;
        }

        private IEnumerator Play(Transform giver)
        {
            playing = true;
            var fish = CreateCookedFish();
            // The fish starts 0.7 units in front of the giver and 0.8 units up.
            var start = giver.position + giver.forward*.7f + Vector3.up*.8f;
            fish.transform.position = start;
            var originalRotation = transform.rotation;
            var toGiver = giver.position - transform.position; toGiver.y = 0f;
            // The direction is flattened to turn only around the vertical axis. If the giver is
            // within 0.1 units horizontally (a squared length of 0.01), the original rotation is
            // kept, because LookRotation needs a non-zero direction.
            var lookRotation = toGiver.sqrMagnitude > .01f ? Quaternion.LookRotation(toGiver.normalized, Vector3.up) : originalRotation;

            float elapsed = 0f;
            while (elapsed < OfferSeconds)
            {
                elapsed += Time.deltaTime;
                // SmoothStep clamps its input, so on the last frame, when elapsed passes
                // OfferSeconds, t is exactly 1 and the fish lands on the mouth.
                var t = Mathf.SmoothStep(0f,1f,elapsed/OfferSeconds);
                transform.rotation = Quaternion.Slerp(originalRotation, lookRotation, t);
                // The mouth is recomputed every frame, so the target follows the eater as it
                // turns.
                fish.transform.position = Vector3.Lerp(start, GetMouthPosition(), t);
                // Spins the fish 180 degrees per second around world up.
                fish.transform.Rotate(Vector3.up, 180f*Time.deltaTime, Space.World);
                yield return null;
            }

            elapsed = 0f;
            // The facing reached at the end of the offer is the base that the chewing tilts away
            // from.
            var eatingRotation = transform.rotation;
            while (elapsed < EatingSeconds)
            {
                elapsed += Time.deltaTime;
                // Two full bite cycles over EatingSeconds, each a pitch of up to 5 degrees. For
                // example, at elapsed 0.08125, an eighth of 0.65, the sine is 1, giving 5 degrees.
                var bite = Mathf.Sin(elapsed/EatingSeconds*Mathf.PI*4f)*5f;
                transform.rotation = eatingRotation*Quaternion.Euler(bite,0f,0f);
                fish.transform.position = GetMouthPosition();
                // Shrinks the fish from full size to 0.12, with Lerp clamping at the end.
                fish.transform.localScale = Vector3.one*Mathf.Lerp(1f,.12f,elapsed/EatingSeconds);
                yield return null;
            }

            Destroy(fish);
            // Snaps back to the look rotation to cancel any leftover bite tilt, before the ground
            // spot is found from the mouth.
            transform.rotation = lookRotation;
            CreateFishBones(GetGroundPosition());
            yield return new WaitForSeconds(.35f);
            transform.rotation = originalRotation;
            playing = false;
        }

        /// <summary>
        /// Estimates the mouth from the union of all child renderer bounds. These are world-axis
        /// boxes. The point sits 18% of the half-height above the centre and is pushed forward by
        /// the larger of 0.22 and 72% of the z half-size. For example, extents (0.3, 0.4, 0.5) give
        /// 0.072 up and 0.36 forward.
        /// </summary>
        private Vector3 GetMouthPosition()
        {
            var renderers = GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) return transform.position + transform.forward*.45f + Vector3.up*.45f;
            var bounds = renderers[0].bounds;
            for (int i=1;i<renderers.Length;i++) bounds.Encapsulate(renderers[i].bounds);
            return new Vector3(bounds.center.x, bounds.center.y + bounds.extents.y*.18f, bounds.center.z)
                 + transform.forward*Mathf.Max(.22f,bounds.extents.z*.72f);
        }

        private Vector3 GetGroundPosition()
        {
            // Casts from 1 unit above the mouth straight down for up to 6 units, on all layers,
            // ignoring triggers. The hit point is raised 0.035 so the bones sit just above the
            // surface.
            if (Physics.Raycast(GetMouthPosition()+Vector3.up, Vector3.down, out var hit, 6f, ~0, QueryTriggerInteraction.Ignore))
                return hit.point + Vector3.up*.035f;
            return transform.position + transform.forward*.45f + Vector3.up*.05f;
        }

        /// <summary>
        /// Body and tail share one material, and their colliders are removed so the visual has no
        /// physics.
        /// </summary>
        private static GameObject CreateCookedFish()
        {
            var root = new GameObject("Cooked Fish Offering");
            var material = CreateMaterial(new Color(1f,.55f,.16f));
            var body = GameObject.CreatePrimitive(PrimitiveType.Sphere); body.name="Cooked Fish"; body.transform.SetParent(root.transform,false); body.transform.localScale=new Vector3(.58f,.23f,.22f); body.GetComponent<Renderer>().sharedMaterial=material; Destroy(body.GetComponent<Collider>());
            var tail = GameObject.CreatePrimitive(PrimitiveType.Cube); tail.name="Tail"; tail.transform.SetParent(root.transform,false); tail.transform.localPosition=Vector3.left*.34f; tail.transform.localRotation=Quaternion.Euler(45,0,45); tail.transform.localScale=new Vector3(.2f,.05f,.18f); tail.GetComponent<Renderer>().sharedMaterial=material; Destroy(tail.GetComponent<Collider>());
            return root;
        }

        private static void CreateFishBones(Vector3 position)
        {
            var root = new GameObject("Fish Bones (temporary)"); root.transform.position=position;
            var material = CreateMaterial(new Color(.9f,.88f,.72f));
            CreateBone(root.transform,material,Vector3.zero,new Vector3(.58f,.035f,.035f),Quaternion.identity);
            // Five ribs at x = -0.2 to 0.2, 0.1 apart, each fanned by i·5 degrees of yaw.
            for(int i=-2;i<=2;i++){ float x=i*.1f; CreateBone(root.transform,material,new Vector3(x,0,0),new Vector3(.025f,.025f,.25f),Quaternion.Euler(0,i*5,0)); }
            // The two crossed cubes at -0.34 form the tail, at the same offset as the fish tail.
            CreateBone(root.transform,material,new Vector3(-.34f,0,0),new Vector3(.18f,.025f,.025f),Quaternion.Euler(0,45,0));
            CreateBone(root.transform,material,new Vector3(-.34f,0,0),new Vector3(.18f,.025f,.025f),Quaternion.Euler(0,-45,0));
            // The whole bone group is destroyed after 7 seconds.
            Destroy(root,7f);
        }

        private static void CreateBone(Transform parent,Material material,Vector3 localPosition,Vector3 scale,Quaternion rotation)
        {
            var bone=GameObject.CreatePrimitive(PrimitiveType.Cube); bone.name="Bone"; bone.transform.SetParent(parent,false); bone.transform.localPosition=localPosition; bone.transform.localRotation=rotation; bone.transform.localScale=scale; bone.GetComponent<Renderer>().sharedMaterial=material; Destroy(bone.GetComponent<Collider>());
        }

        private static Material CreateMaterial(Color color)
        {
            // Uses the URP lit shader when found, otherwise the built-in Standard shader.
            var shader=Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            // Sets both color and _BaseColor, because URP lit materials read _BaseColor.
            var material=new Material(shader){color=color}; if(material.HasProperty("_BaseColor")) material.SetColor("_BaseColor",color); return material;
        }
    }
}
