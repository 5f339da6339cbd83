/*
 * Keeps named characters from walking through each other by pushing capsules apart on the
 * horizontal plane, separately from the physics engine's own collision response.
 * CharacterCollisionPolicy.RegisterBody attaches or reuses a CharacterBodyContact on a capsule and
 * adds it to one static list. ResolveStep finds the moving root in that list, asks every other
 * participating body for its world shape through Shape, and slides the proposed move in sub-steps
 * away from any body it would overlap. Each contact's LateUpdate also calls ResolveStep with a
 * zero move, so bodies that already overlap drift apart over several frames. IgnoreOtherCharacters
 * turns off engine collisions between character colliders, leaving their separation to this
 * policy.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Order -50 makes this component's callbacks, LateUpdate included, run before components left at
/// the default order of zero.
/// </summary>
[DefaultExecutionOrder(-50)]
public sealed class CharacterBodyContact : MonoBehaviour {
    /// <summary>
    /// Capsule radius as a fraction of the measured visible height: a 1 m tall visual gets a 0.22 m
    /// radius.
    /// </summary>
    const float NativeBodyRadiusToHeight = 0.22f;
    CapsuleCollider capsule;
    DradeRa.Missions.CabinCat cat;
    DradeRa.Creatures.Dragonettes.DragonetteRecoveryController resident;
    Rigidbody body;
    DradeRa.Creatures.Dragonettes.DragonetteLifeStageVisuals visuals;
    /// <summary>
    /// fittedVisual records which visual the capsule was last fitted to, so measuring happens again
    /// only when the active visual changes. visibleBodyHeight stays 0 until a measurement above
    /// 0.05 arrives. fittedCatBody limits FitCatBody to one run.
    /// </summary>
    GameObject fittedVisual; float visibleBodyHeight; bool fittedCatBody;
    public Transform Root { get; private set; }
    /// <summary>
    /// An unset cat or resident counts as allowing contact; a disabled capsule or component takes
    /// the body out of both pushing and being pushed.
    /// </summary>
    public bool Participates =>
        capsule && capsule.enabled && isActiveAndEnabled &&
        (!cat || !cat.IsCarriedByPlayer) && (!resident || resident.AllowsBodyContact);
    /// <summary>
    /// Root is the rigidbody's transform when the capsule has one, otherwise the capsule's own;
    /// ResolveStep matches movers against it, and the resident and visuals are looked up there and
    /// may be null.
    /// </summary>
    public void Configure(CapsuleCollider value, DradeRa.Missions.CabinCat owner) {
        capsule = value; cat = owner; body = capsule.attachedRigidbody;
        Root = body ? body.transform : capsule.transform;
        resident = Root.GetComponent<DradeRa.Creatures.Dragonettes.DragonetteRecoveryController>();
        visuals = Root.GetComponent<DradeRa.Creatures.Dragonettes.DragonetteLifeStageVisuals>();
    }
    /// <summary>
    /// Outputs a world-space center, a horizontal radius and a vertical half-extent, which
    /// ResolveStep compares between bodies.
    /// </summary>
    public void Shape(out Vector3 center, out float radius, out float halfHeight) {
        // Cats are fitted lazily on the first Shape call rather than in Configure.
        if (cat && !fittedCatBody) FitCatBody();
        if (visuals && visuals.ActiveVisual && fittedVisual != visuals.ActiveVisual) {
            fittedVisual = visuals.ActiveVisual;
            visibleBodyHeight = DradeRa.CharacterReview.MidnightMovementPilot.MeasureHeight(fittedVisual);
            // Measurements of 0.05 or less are ignored, so the previous fit and visibleBodyHeight
            // stay in place.
            if (visibleBodyHeight > .05f) {
                Vector3 scale = capsule.transform.lossyScale;
                capsule.direction = 1;
                // Collider sizes are local, so world sizes are divided by lossy scale, guarded
                // against zero: a 1.0 visible height on scale.y 2 gives height 0.5.
                capsule.height = visibleBodyHeight / Mathf.Max(1e-4f, Mathf.Abs(scale.y));
                capsule.radius = visibleBodyHeight * NativeBodyRadiusToHeight / Mathf.Max(1e-4f, Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z)));
                capsule.center = capsule.transform.InverseTransformPoint(Root.position + Vector3.up * visibleBodyHeight * .5f);
            }
        }
        // Once a visible height is known, the shape comes from it, not from the collider: height
        // 0.8 gives halfHeight 0.4, radius 0.176 and a center 0.4 above Root, so the bottom rests
        // on the root's plane.
        if (visibleBodyHeight > .05f) { halfHeight = visibleBodyHeight * .5f; radius = visibleBodyHeight * NativeBodyRadiusToHeight; center = Root.position + Vector3.up * halfHeight; return; }
        // Fallback: derive the shape from the collider's own axis, size and scale.
        center = capsule.transform.TransformPoint(capsule.center);
        Vector3 lossy = capsule.transform.lossyScale;
        Vector3 local = capsule.direction == 0 ? Vector3.right : capsule.direction == 2 ? Vector3.forward : Vector3.up;
        float axial = capsule.direction == 0 ? Mathf.Abs(lossy.x) : capsule.direction == 2 ? Mathf.Abs(lossy.z) : Mathf.Abs(lossy.y);
        float cross = capsule.direction == 0 ? Mathf.Max(Mathf.Abs(lossy.y), Mathf.Abs(lossy.z)) :
                      capsule.direction == 2 ? Mathf.Max(Mathf.Abs(lossy.x), Mathf.Abs(lossy.y)) :
                      Mathf.Max(Mathf.Abs(lossy.x), Mathf.Abs(lossy.z));
        // capRadius is the world radius of the end caps; segment is half the straight part between
        // them.
        float capRadius = capsule.radius * cross;
        float segment = Mathf.Max(0, capsule.height * axial * .5f - capRadius);
        local = capsule.transform.TransformDirection(local);
        // A tilted axis spreads the segment between width and height: an upright unit-scale
        // capsule of height 2 and radius 0.5 gives radius 0.5 and halfHeight 1.0, and the same
        // capsule laid along x gives radius 1.0 and halfHeight 0.5.
        radius = capRadius + segment * new Vector2(local.x, local.z).magnitude;
        halfHeight = capRadius + segment * Mathf.Abs(local.y);
    }
    /// <summary>
    /// Bakes each enabled skinned mesh in its current pose, drops vertices whose nearest bone has
    /// "tail" in its name, and bounds the rest in capsule-local space. The flag is set first, so a
    /// fit that finds nothing is not retried.
    /// </summary>
    void FitCatBody() {
        fittedCatBody = true;
        Bounds visible = default; bool found = false;
        foreach (var renderer in Root.GetComponentsInChildren<SkinnedMeshRenderer>()) {
            if (!renderer.enabled || !renderer.sharedMesh) continue;
            var mesh = new Mesh(); renderer.BakeMesh(mesh, false);
            var bones = renderer.bones; var positions = new Vector3[bones.Length]; var tail = new bool[bones.Length];
            // tail[i] flags bones whose names contain "tail" in any letter case; null bones are
            // skipped here and in the nearest-bone search.
            for (int i=0;i<bones.Length;i++) if (bones[i]) { positions[i] = bones[i].position; tail[i] = bones[i].name.IndexOf("tail", System.StringComparison.OrdinalIgnoreCase) >= 0; }
            foreach (Vector3 source in mesh.vertices) {
                Vector3 world = renderer.transform.TransformPoint(source); float nearest = float.PositiveInfinity; bool nearestTail=false;
                // Squared distances are enough to pick the nearest bone position.
                for (int i=0;i<bones.Length;i++) if (bones[i]) { float distance = (world-positions[i]).sqrMagnitude; if (distance<nearest) { nearest=distance; nearestTail=tail[i]; } }
                if (nearestTail) continue;
                Vector3 local = capsule.transform.InverseTransformPoint(world);
                if (!found) { visible = new Bounds(local,Vector3.zero); found=true; } else visible.Encapsulate(local);
            }
            // The baked mesh is a new asset per renderer and is destroyed straight away;
            // DestroyImmediate covers edit mode, where Destroy is not allowed.
            if (Application.isPlaying) Object.Destroy(mesh); else Object.DestroyImmediate(mesh);
        }
        // With no kept vertices or near-zero bounds the capsule keeps its existing settings.
        if (!found || visible.size.sqrMagnitude < .0001f) return;
        Vector3 scale = capsule.transform.lossyScale;
        float touchingCross = Mathf.Max(Mathf.Abs(scale.x),Mathf.Abs(scale.y));
        // Half of the larger world x or y extent plus 0.02 m: extents 0.3 by 0.2 at unit scale
        // give 0.17.
        float cross = Mathf.Max(visible.size.x * Mathf.Abs(scale.x), visible.size.y * Mathf.Abs(scale.y)) * .5f + .02f;
        capsule.direction = 2;
        capsule.radius = cross / Mathf.Max(1e-4f, touchingCross);
        // Height is at least twice the radius so the capsule stays a valid capsule along z.
        capsule.height = Mathf.Max(capsule.radius * 2f, visible.size.z + .04f / Mathf.Max(1e-4f, Mathf.Abs(scale.z)));
        capsule.center = visible.center;
    }
    void LateUpdate() {
        // A zero deltaTime, as when time is paused, skips recovery.
        if (!Participates || Time.deltaTime <= 0) return;
        // Equal current and desired positions ask only for overlap recovery, so any change comes
        // purely from push-out.
        Vector3 before = Root.position, after = CharacterCollisionPolicy.ResolveStep(Root, before, before);
        // Changes shorter than about 0.3 mm (square root of 1e-7) are ignored.
        if ((after-before).sqrMagnitude<1e-7f) return;
        // Rigidbody and transform are both written so they agree this frame.
        if (body) body.position = after; Root.position = after;
    }
    void OnDestroy() => CharacterCollisionPolicy.UnregisterBody(this);
}

public static class CharacterCollisionPolicy {
    /// <summary>
    /// ContactPadding is the gap kept between capsules, MaximumSampleStep the longest horizontal
    /// sub-step, and OverlapRecoverySpeed the metres per second at which existing overlaps are
    /// resolved.
    /// </summary>
    const float ContactPadding=.025f, MaximumSampleStep=.1f, OverlapRecoverySpeed=2f;
    /// <summary>
    /// Shared by every contact; destroyed entries are pruned inside ResolveStep.
    /// </summary>
    static readonly List<CharacterBodyContact> bodies = new();

    /// <summary>
    /// Calling again reconfigures the same component without adding a duplicate list entry.
    /// </summary>
    public static void RegisterBody(CapsuleCollider capsule, DradeRa.Missions.CabinCat cat = null) {
        if (!capsule) return;
        var contact = capsule.GetComponent<CharacterBodyContact>();
        if (!contact) contact = capsule.gameObject.AddComponent<CharacterBodyContact>();
        contact.Configure(capsule, cat);
        if (!bodies.Contains(contact)) bodies.Add(contact);
    }

    public static void UnregisterBody(CharacterBodyContact contact) => bodies.Remove(contact);

    public static Vector3 ResolveStep(Transform mover, Vector3 current, Vector3 desired) {
        CharacterBodyContact actor = null;
        // Walking backwards lets destroyed entries be removed mid-loop; if several entries share
        // the mover's root, the lowest-index one is kept.
        for (int i=bodies.Count-1;i>=0;i--) { if(!bodies[i]) bodies.RemoveAt(i); else if (bodies[i].Root==mover) actor = bodies[i]; }
        // Movers without a participating body move exactly as requested.
        if (!actor || !actor.Participates) return desired;
        actor.Shape(out Vector3 actorCenter,out float actorRadius,out float actorHeight);
        // actorOffset keeps the shape center fixed relative to the position while candidates move.
        Vector3 actorOffset = actorCenter - current, travel = desired - current;
        // A 0.35 m horizontal move gives ceil(3.5) = 4 sub-steps; a zero move gives 1; the cap of
        // 64 means moves over 6.4 m take sub-steps longer than 0.1 m.
        int steps = Mathf.Clamp(Mathf.CeilToInt(new Vector2(travel.x,travel.z).magnitude / MaximumSampleStep),1,64);
        Vector3 resolved = current;
        for (int step=1;step<=steps;step++) {
            Vector3 candidate = resolved + travel / steps;
            // Two passes re-check bodies after a push from one body shoves the actor into another.
            for (int iteration=0;iteration<2;iteration++) foreach (var other in bodies) {
                if (!other || other==actor || !other.Participates || other.Root==mover) continue;
                other.Shape(out Vector3 otherCenter,out float otherRadius,out float otherHeight);
                Vector3 actorNow = candidate + actorOffset;
                // Bodies whose vertical extents do not overlap are skipped.
                if (Mathf.Abs(actorNow.y - otherCenter.y) >= actorHeight + otherHeight) continue;
                Vector3 push = Vector3.ProjectOnPlane(actorNow - otherCenter,Vector3.up); float required = actorRadius + otherRadius + ContactPadding, distance = push.magnitude;
                if (distance >= required) continue;
                // Coincident centers get opposite fixed directions from instance-id order, so the
                // two bodies separate instead of both moving the same way.
                if (distance < 1e-4f) push = actor.GetInstanceID() < other.GetInstanceID() ? Vector3.right : Vector3.left;
                else push /= distance;
                float previousDistance = Vector3.ProjectOnPlane(resolved + actorOffset - otherCenter,Vector3.up).magnitude;
                float moveOut = required - distance;
                // If the actor already overlapped before this sub-step, each call may push at most
                // deltaTime times 2 m and at least 1 mm, about 0.033 m at 60 fps; overlaps caused
                // by this move are pushed fully out.
                if (previousDistance < required - .001f) moveOut = Mathf.Min(moveOut, Mathf.Max(.001f, Time.deltaTime * OverlapRecoverySpeed));
                candidate += push * moveOut;
            }
            resolved = candidate;
        }
        // Height is taken from desired, so push-out never lifts or lowers a character.
        resolved.y = desired.y; return resolved;
    }

    /// <summary>
    /// True when the collider's rigidbody transform, or its own transform, has a
    /// WowDragonController or FollowMyLeader on itself or a parent, or the collider carries a
    /// CharacterBodyContact.
    /// </summary>
    public static bool IsCharacterCollider(Collider candidate) =>
        candidate != null && ((candidate.attachedRigidbody != null ?
            candidate.attachedRigidbody.transform : candidate.transform)
            .GetComponentInParent<WowDragonController>() != null
            || (candidate.attachedRigidbody != null ?
                candidate.attachedRigidbody.transform : candidate.transform)
                .GetComponentInParent<FollowMyLeader>() != null
            || candidate.GetComponent<CharacterBodyContact>() != null);

    /// <summary>
    /// Only colliders active when this runs are affected, and colliders in the same hierarchy keep
    /// their collisions; a non-capsule collider casts to null and is not registered.
    /// </summary>
    public static void IgnoreOtherCharacters(Collider characterCollider) {
        if (characterCollider == null) return;
        RegisterBody(characterCollider as CapsuleCollider);
        var colliders = Object.FindObjectsByType<Collider>(FindObjectsInactive.Exclude);
        for (int i=0;i<colliders.Length;i++) {
            var other = colliders[i];
            if (other == null || other == characterCollider || !IsCharacterCollider(other)) continue;
            if (other.transform.IsChildOf(characterCollider.transform) ||
                characterCollider.transform.IsChildOf(other.transform)) continue;
            Physics.IgnoreCollision(characterCollider, other, true);
        }
    }
}
