/*
 * Plants the four paws of a rig on the ground after animation. Initialize looks up the bones by
 * name, builds one Foot per leg and samples sole points from the baked skinned mesh. Each
 * LateUpdate, EvaluateSupport blends a contact weight for each paw from the current and next
 * Animator states. It then raycasts below the sole samples, holds firmly planted paws on a fixed
 * anchor and lowers the hips toward the deepest correction. Finally it bends each leg with
 * FitChain and tilts the paw to the ground. The hip shift is recorded so that Update or the next
 * evaluation can remove it before a new one is applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DradeRa.CharacterReview
{
    /// <summary>
    /// With order 200, its Update and LateUpdate run after those of components with lower execution
    /// order values.
    /// </summary>
    [DefaultExecutionOrder(200)]
    [DisallowMultipleComponent]
    public sealed class MidnightAdultFootPlacement : MonoBehaviour
    {
        [SerializeField, Min(0f)] private float maximumFootAdjustment = 0.22f;
        [SerializeField, Min(0f)] private float maximumPelvisAdjustment = 0.10f;
        [SerializeField, Min(0f)] private float responseSpeed = 1.2f;
        [SerializeField, Range(0f, 25f)] private float maximumPawTilt = 15f;
        [Tooltip("A support contact may touch a steep bank or rock without making it traversable.")]
        [SerializeField, Range(0f, 85f)] private float maximumSupportSlope = 80f;
        /// <summary>
        /// Serves as the weight above which a paw counts as planted and locks an anchor, and as the
        /// raycast length in Ground.
        /// </summary>
        private const float FirmContactWeight = .8f;
        private WowDragonController player;
        private Animator animator;
        private Transform hips;
        /// <summary>
        /// Record the hip shift last applied, so RemovePelvisCorrection can undo it only while the
        /// hips still sit where it left them.
        /// </summary>
        private Vector3 appliedPelvisLocalOffset, appliedHipLocalPosition;
        private Foot[] feet;
        private float pelvisOffset;
        public bool UseRotaryRun { get; set; }
        /// <summary>
        /// Largest remaining distance between contact and target among paws weighted above
        /// FirmContactWeight, measured after fitting.
        /// </summary>
        public float MaximumContactError { get; private set; }
        public int PlantedFeet { get; private set; }

        public void Initialize(WowDragonController controller, Animator visual)
        {
            player = controller;
            animator = visual;
            // Grouping by name keeps the first transform for each name, so duplicate bone names do
            // not make ToDictionary throw.
            var bones = visual.GetComponentsInChildren<Transform>(true).GroupBy(t => t.name).ToDictionary(g => g.Key, g => g.First());
            hips = bones.GetValueOrDefault("Hips");
            // Phase offsets order the walk as hind L 0, fore L .25, hind R .5, fore R .75; in walk
            // states each offset is the foot's stance start.
            feet = new[] { Leg(bones, "Fore", "L", .25f), Leg(bones, "Fore", "R", .75f), Leg(bones, "Hind", "L", 0f), Leg(bones, "Hind", "R", .5f) };
            // Any missing bone disables the component before any mesh sampling.
            if (hips == null || feet.Any(f => f.Contact == null || f.Chain.Any(t => t == null)))
            {
                Debug.LogError("Adult foot placement requires the complete Adult anatomical rig.", this);
                enabled = false;
                return;
            }
            var skin = visual.GetComponentInChildren<SkinnedMeshRenderer>();
            var baked = new Mesh();
            // Baking with useScale false gives vertex positions in the renderer's local space for
            // the current pose; World then converts them to world space.
            skin.BakeMesh(baked, false);
            var vertices = baked.vertices;
            var skinWeights = skin.sharedMesh.boneWeights;
            Vector3 World(ValueTuple<Vector3, int> v) => skin.transform.TransformPoint(v.Item1);
            float Distance(Vector3 p, Foot foot) => Vector3.Distance(p, foot.Contact.position);
            foreach (var foot in feet)
            {
                var paw = foot.Chain[^1];
                // Keeps vertices whose first bone influence is the paw with a weight above .6.
                var influenced = vertices.Select((v, i) => (v, i)).Where(v => skin.bones[skinWeights[v.i].boneIndex0] == paw && skinWeights[v.i].weight0 > .6f);
                var clusters = influenced.Select(World).ToArray();
                // Fallback: sums the weights of the last two chain bones across all four
                // influences and keeps vertices above .5. It then trims them to a sphere around
                // the contact, e.g. nearest vertex .03 away and paw 0.1 from contact gives radius
                // .13.
                if (clusters.Length == 0)
                {
                    var distal = new HashSet<int>(foot.Chain.TakeLast(2).Select(t => Array.IndexOf(skin.bones, t)));
                    float DistalWeight(BoneWeight w) => (distal.Contains(w.boneIndex0) ? w.weight0 : 0f) + (distal.Contains(w.boneIndex1) ? w.weight1 : 0f) + (distal.Contains(w.boneIndex2) ? w.weight2 : 0f) + (distal.Contains(w.boneIndex3) ? w.weight3 : 0f);
                    var skinCluster = vertices.Select((v, i) => (v, i)).Where(v => DistalWeight(skinWeights[v.i]) > .5f).Select(World).ToArray();
                    if (skinCluster.Length == 0) throw new InvalidOperationException(paw.name + " has no distal weighted skin for sole sampling.");
                    float radius = skinCluster.Min(p => Distance(p, foot)) + Mathf.Max(.02f, Vector3.Distance(paw.position, foot.Contact.position));
                    clusters = skinCluster.Where(p => Vector3.Distance(p, foot.Contact.position) <= radius).ToArray();
                }
                // Only points within 2 cm of the lowest cluster point count as sole.
                float bottom = clusters.Min(p => p.y);
                var sole = clusters.Where(p => p.y < bottom + .02f).ToArray();
                // Picks the sole point farthest along each of eight horizontal directions 45
                // degrees apart, plus the lowest point, stored in paw space so they follow the
                // paw. Distinct drops repeats, leaving one to nine samples.
                foot.Sole = Enumerable.Range(0, 8).Select(i => { var a = i * Mathf.PI / 4f; var outer = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)); return paw.InverseTransformPoint(sole.OrderByDescending(p => Vector3.Dot(p, outer)).First()); }).Append(paw.InverseTransformPoint(sole.OrderBy(p => p.y).First())).Distinct().ToArray();
            }
            Destroy(baked);
        }
        /// <summary>
        /// Removes last frame's hip shift so it does not accumulate on hips the Animator left
        /// unwritten.
        /// </summary>
        private void Update() => RemovePelvisCorrection();
        private void OnDisable() { RemovePelvisCorrection(); Release(); }
        private void LateUpdate() => EvaluateSupport(Time.deltaTime);

        public void EvaluateSupport(float deltaTime)
        {
            RemovePelvisCorrection();
            MaximumContactError = 0f;
            PlantedFeet = 0;
            // Any unsupported condition resets the pelvis offset and unlocks all paws through
            // Release.
            if (feet == null || player == null || !player.enabled || animator != player.visualAnimator || !player.IsOnGround || player.IsFlying || player.IsSwimming || deltaTime <= 0f) { Release(); return; }
            var state = animator.GetCurrentAnimatorStateInfo(0);
            if (!state.IsName("Idle") && !state.IsName("Walk") && !state.IsName("Run") && !state.IsName("WalkBackward") && !state.IsName("StepLeft") && !state.IsName("StepRight")) { Release(); return; }
            // Contact authority belongs to the Animator's actual source and destination clips during weighted
            // transitions. Applying it peak-state-only would snap paws when idle/run/walk states reach 100 percent.
            var nextState = animator.GetNextAnimatorStateInfo(0);
            bool transition = animator.IsInTransition(0);
            // Weight of the destination state: with Idle at 1, next state at .2 and transition
            // time .25, a foot gets 0.8.
            float sourceWeight = transition ? Mathf.Clamp01(animator.GetAnimatorTransitionInfo(0).normalizedTime) : 0f;
            float deepestOffset = 0f;
            foreach (var foot in feet)
            {
                foot.Weight = Mathf.Lerp(ContactWeight(state, foot), transition ? ContactWeight(nextState, foot) : 0f, sourceWeight);
                foot.HasGround = SoleSupport(foot, out foot.Target, out foot.Normal);
                // Paws that are nearly unweighted or have no ground below are treated as lifted
                // and lose their lock.
                if (!foot.HasGround || foot.Weight < .05f) { foot.Locked = false; continue; }
                // The anchor is captured once as weight crosses 0.8 and stays fixed in world
                // space, which keeps a planted paw from sliding.
                if (!foot.Locked && foot.Weight > FirmContactWeight) { foot.Anchor = foot.Target; foot.Locked = true; }
                // With the default 0.22 adjustment, the lock breaks once the animated contact
                // drifts more than 0.33 from the anchor.
                if (foot.Locked && Vector3.Distance(foot.Anchor, foot.Contact.position) > maximumFootAdjustment * 1.5f) foot.Locked = false;
                foot.Target = foot.Locked ? foot.Anchor : foot.Target;
                var correction = foot.Target - foot.Contact.position; correction = Vector3.ClampMagnitude(correction, maximumFootAdjustment);
                foot.Target = foot.Contact.position + correction;
                // Only downward corrections lower the pelvis, scaled by weight and .65: a 0.1 drop
                // at full weight contributes -0.065.
                deepestOffset = Mathf.Min(deepestOffset, correction.y * foot.Weight * .65f);
            }
            // Clamped to between -0.10 and 0 and moved at 1.2 units per second, about .02 per
            // frame at 60 fps.
            pelvisOffset = Mathf.MoveTowards(pelvisOffset, Mathf.Clamp(deepestOffset, -maximumPelvisAdjustment, 0f), responseSpeed * deltaTime);
            // The shift is applied in world space, then stored as a local offset and the resulting
            // local position for later removal.
            var oldHipPosition = hips.localPosition; hips.position += Vector3.up * pelvisOffset; appliedPelvisLocalOffset = hips.localPosition - oldHipPosition; appliedHipLocalPosition = hips.localPosition;
            foreach (var foot in feet)
            {
                if (!foot.HasGround || foot.Weight < .05f) continue;
                var paw = foot.Chain[^1]; var oldRotation = paw.rotation;
                // Tilt toward the ground normal is capped at 15 degrees scaled by weight.
                var align = Quaternion.FromToRotation(Vector3.up, foot.Normal); align = Quaternion.RotateTowards(Quaternion.identity, align, maximumPawTilt * foot.Weight);
                // The contact's offset from the paw is pre-rotated by the tilt, so after the paw
                // is rotated the contact lands on the aim point.
                var oldContactOffset = align * (foot.Contact.position - paw.position);
                // Commitment eases from 0 to 1 as weight rises from 0 to 0.8, so paws blend into
                // their targets.
                float commitment = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(foot.Weight / FirmContactWeight));
                var aim = Vector3.Lerp(foot.Contact.position, foot.Target, commitment);
                FitChain(foot.Chain, aim - oldContactOffset);
                paw.rotation = align * oldRotation;
                if (foot.Weight > FirmContactWeight) { PlantedFeet++; MaximumContactError = Mathf.Max(MaximumContactError, Vector3.Distance(foot.Contact.position, foot.Target)); }
            }
        }

        /// <summary>
        /// Idle always returns 1 and unlisted states return 0. Otherwise the weight rises over the
        /// first .06 of phase and falls to 0 at release. Example: a walk with offset .25 at time .5
        /// has phase .25, which is below .54, so it returns 1.
        /// </summary>
        private float ContactWeight(AnimatorStateInfo state, Foot foot)
        {
            if (state.IsName("Idle")) return 1f;
            bool run = state.IsName("Run");
            if (!run && !state.IsName("Walk") && !state.IsName("WalkBackward") && !state.IsName("StepLeft") && !state.IsName("StepRight")) return 0f;
            // Run stance starts are fore L .50, fore R .56, hind L 0, hind R .06; walk states use
            // the phase offset itself.
            float start = run ? foot.Fore ? (foot.PhaseOffset < .5f ? .50f : .56f) : (foot.PhaseOffset < .25f ? 0f : .06f) : foot.PhaseOffset;
            // The rotary run swaps the fore order to fore L .6, fore R .5 and moves hind R to .1.
            if (run && UseRotaryRun) start = foot.Fore ? (foot.PhaseOffset < .5f ? .6f : .5f) : (foot.PhaseOffset < .25f ? 0f : .1f);
            float phase = Mathf.Repeat(state.normalizedTime - start, 1f);
            float release = run ? UseRotaryRun ? .35f : .42f : .60f;
            return Mathf.SmoothStep(0f, 1f, phase / .06f) * (1f - Mathf.SmoothStep(0f, 1f, (phase - release + .06f) / .06f));
        }
        /// <summary>
        /// Casts from 0.4 above the point down 0.8, reaching 0.4 below. It skips hits on the
        /// player's own hierarchy, rigidbodies and slopes steeper than maximumSupportSlope, and
        /// keeps the nearest remaining hit because RaycastAll results are unordered.
        /// </summary>
        private bool Ground(Vector3 point, out Vector3 position, out Vector3 normal)
        {
            position = point; normal = Vector3.up;
            var hits = Physics.RaycastAll(point + Vector3.up * .4f, Vector3.down, FirmContactWeight, player.groundLayers, QueryTriggerInteraction.Ignore);
            float closest = float.PositiveInfinity; bool found = false;
            foreach (var hit in hits)
            {
                if (hit.transform.IsChildOf(player.transform) || hit.rigidbody != null || Vector3.Angle(hit.normal, Vector3.up) > maximumSupportSlope || hit.distance >= closest) continue;
                closest = hit.distance; position = hit.point; normal = hit.normal; found = true;
            }
            return found;
        }
        /// <summary>
        /// Depth is how far the ground sits above each sole sample. The deepest sample sets the
        /// normal and raises the contact by that depth, e.g. .03 raises it 3 cm, leaving x and z at
        /// the animated contact.
        /// </summary>
        private bool SoleSupport(Foot foot, out Vector3 position, out Vector3 normal)
        {
            position = foot.Contact.position; normal = Vector3.up;
            float bestDepth = float.NegativeInfinity; bool found = false;
            var paw = foot.Chain[^1];
            foreach (var point in foot.Sole)
            {
                var world = paw.TransformPoint(point);
                if (!Ground(world, out var p, out var n)) continue;
                float depth = p.y - world.y;
                if (depth > bestDepth) { bestDepth = depth; normal = n; found = true; }
            }
            if (found) position.y += bestDepth;
            return found;
        }
        private void RemovePelvisCorrection()
        {
            // Undoes the shift only if the hips are within 0.0001 of where it was applied; a pose
            // already rewritten by animation is left alone.
            if (hips != null && (hips.localPosition - appliedHipLocalPosition).sqrMagnitude < .00000001f) hips.localPosition -= appliedPelvisLocalOffset;
            appliedPelvisLocalOffset = Vector3.zero;
        }

        private void Release()
        {
            pelvisOffset = 0f;
            if (feet != null) foreach (var foot in feet) foot.Locked = false;
        }

        private Foot Leg(Dictionary<string, Transform> bones, string prefix, string side, float phase)
        {
            // Hind legs have four bones and fore legs three, named like "HindPaw.L", with contacts
            // like "ForeContact.R"; missing names yield null entries.
            string[] roles = prefix == "Hind" ? new[] { "Upper", "Lower", "Metatarsal", "Paw" } : new[] { "Upper", "Lower", "Paw" };
            return new Foot
            {
                Chain = roles.Select(r => bones.GetValueOrDefault(prefix + r + "." + side)).ToArray(),
                Contact = bones.GetValueOrDefault(prefix + "Contact." + side),
                PhaseOffset = phase,
                Fore = prefix == "Fore"
            };
        }

        /// <summary>
        /// Solves the chain with alternating backward and forward passes, up to 16, keeping the
        /// root fixed and each segment length. Each middle joint is then turned about the line
        /// through its neighbours toward its original bend side.
        /// </summary>
        public static void FitChain(Transform[] chain, Vector3 target)
        {
            int links = chain.Length - 1;
            var original = chain.Select(t => t.position).ToArray();
            var points = (Vector3[])original.Clone();
            var lengths = new float[links];
            float reach = 0f;
            for (int i = 0; i < links; i++) { lengths[i] = Vector3.Distance(points[i], points[i + 1]); reach += lengths[i]; }
            // A chain with no length is left unchanged.
            if (reach < .0001f) return;
            // The target is pulled to 99.9 percent of full reach so a fully straight chain is
            // never requested.
            target = points[0] + Vector3.ClampMagnitude(target - points[0], reach * .999f);
            for (int pass = 0; pass < 16; pass++)
            {
                points[links] = target;
                for (int i = links - 1; i >= 0; i--) points[i] = points[i + 1] + (points[i] - points[i + 1]).normalized * lengths[i];
                points[0] = original[0];
                for (int i = 1; i <= links; i++) points[i] = points[i - 1] + (points[i] - points[i - 1]).normalized * lengths[i - 1];
                for (int i = 1; i < links; i++)
                {
                    var axis = (points[i + 1] - points[i - 1]).normalized;
                    var now = Vector3.ProjectOnPlane(points[i] - points[i - 1], axis);
                    var requested = Vector3.ProjectOnPlane(original[i] - points[i - 1], axis);
                    if (now.sqrMagnitude < .00000001f || requested.sqrMagnitude < .00000001f) continue;
                    points[i] = points[i - 1] + Quaternion.AngleAxis(Vector3.SignedAngle(now, requested, axis), axis) * (points[i] - points[i - 1]);
                }
                if ((points[links] - target).sqrMagnitude < .00000001f) break;
            }
            // Rotations are applied root first because each parent rotation moves the children
            // whose current positions the next step reads.
            for (int i = 0; i < links; i++) chain[i].rotation = Quaternion.FromToRotation(chain[i + 1].position - chain[i].position, points[i + 1] - points[i]) * chain[i].rotation;
        }

        /// <summary>
        /// Per-leg state: Locked and Anchor carry over between frames, while Weight, Target, Normal
        /// and HasGround are recomputed each evaluation.
        /// </summary>
        private sealed class Foot
        {
            public Transform[] Chain;
            public Transform Contact;
            public Vector3 Anchor, Target, Normal;
            public bool Locked, HasGround;
            public float Weight, PhaseOffset;
            public bool Fore;
            public Vector3[] Sole;
        }
    }
}
