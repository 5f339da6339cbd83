// Stand-in for the engine: the physics step and the shape-against-shape measure, written from the game's needs.
// Each fixed step, after the scripts' FixedUpdate: bodies that are not kinematic move by their velocity (gravity
// when useGravity) and are pushed out of the solid colliders they enter, losing the speed into them; then every
// pair of touching colliders with a Rigidbody on one side gets OnTrigger* (one side is a trigger) or OnCollision*
// (both solid, one body not kinematic) Enter / Stay / Exit, sent to both colliders' objects and to the objects
// holding their bodies. Round shapes are measured from their core segment; two boxes (or mesh bounds) by their
// world boxes. No rotation, sleeping or joints.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Physics
    {
        const float ContactOffset = 0.01f;
        static readonly Dictionary<(Collider, Collider), bool> contacts = new();
        static readonly HashSet<(Collider, Collider)> ignored = new();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) ignored.Add(Key(collider1, collider2));
            else ignored.Remove(Key(collider1, collider2));
        }

        static (Collider, Collider) Key(Collider a, Collider b) => a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a);

        static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            return ab.sqrMagnitude > 0f ? a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : a;
        }

        // How far a round shape (segment a0-a1 grown by radius) is from a collider, negative when they overlap;
        // direction pushes the round shape out, point is the collider's nearest surface point.
        internal static float Separation(Vector3 a0, Vector3 a1, float radius, Collider other, out Vector3 direction, out Vector3 point)
        {
            bool round = other.Core(out Vector3 b0, out Vector3 b1, out float otherRadius);
            Vector3 Near(Vector3 p) => round ? OnSegment(b0, b1, p) : other.ClosestPointOnShape(p);
            Vector3 q = (a0 + a1) * 0.5f;
            for (int i = 0; i < 4; i++) q = OnSegment(a0, a1, Near(q));
            point = Near(q);
            Vector3 d = q - point;
            float gap = d.magnitude;
            if (gap > 1e-5f)
            {
                direction = d / gap;
                point += direction * otherRadius;
                return gap - radius - otherRadius;
            }
            Vector3 exit = round ? Vector3.up * otherRadius : other.SurfaceFrom(q) - q;
            direction = exit.sqrMagnitude > 0f ? exit.normalized : Vector3.up;
            point = q + exit;
            return -exit.magnitude - radius;
        }

        internal static float Separation(Collider a, Collider b, out Vector3 direction, out Vector3 point)
        {
            if (a.Core(out Vector3 a0, out Vector3 a1, out float r)) return Separation(a0, a1, r, b, out direction, out point);
            if (b.Core(out a0, out a1, out r))
            {
                float s = Separation(a0, a1, r, a, out direction, out point);
                direction = -direction;
                return s;
            }
            Bounds ba = a.ComputeBounds(), bb = b.ComputeBounds();
            int axis = 0;
            float least = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float overlap = Math.Min(ba.max[i], bb.max[i]) - Math.Max(ba.min[i], bb.min[i]);
                if (overlap < least) { least = overlap; axis = i; }
            }
            direction = Vector3.zero;
            direction[axis] = ba.center[axis] >= bb.center[axis] ? 1f : -1f;
            point = bb.ClosestPoint(ba.center);
            return -least;
        }

        internal static void Step(float dt)
        {
            Collider[] colliders = Object.FindObjectsByType<Collider>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Where(c => c.enabled).ToArray();
            Rigidbody[] bodies = colliders.Select(c => c.attachedRigidbody).ToArray();
            foreach (Rigidbody body in Object.FindObjectsByType<Rigidbody>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                if (!body.isKinematic) Move(body, dt, colliders, bodies);

            Bounds[] boxes = colliders.Select(c => { Bounds b = c.ComputeBounds(); b.Expand(ContactOffset * 2f); return b; }).ToArray();
            var touching = new Dictionary<(Collider, Collider), bool>();
            for (int i = 0; i < colliders.Length; i++)
            {
                if (bodies[i] == null) continue;
                for (int j = 0; j < colliders.Length; j++)
                {
                    if (bodies[j] == bodies[i] || (bodies[j] != null && j < i) || !boxes[i].Intersects(boxes[j])) continue;
                    Collider a = colliders[i], b = colliders[j];
                    bool trigger = a.isTrigger || b.isTrigger;
                    var key = Key(a, b);
                    if (!trigger && bodies[i].isKinematic && (bodies[j] == null || bodies[j].isKinematic) || ignored.Contains(key)) continue;
                    if (Separation(a, b, out _, out _) <= (trigger ? 0f : ContactOffset)) touching[key] = trigger;
                }
            }
            foreach (var pair in touching) Send(pair.Key, pair.Value, contacts.ContainsKey(pair.Key) ? "Stay" : "Enter");
            foreach (var pair in contacts)
                if (!touching.ContainsKey(pair.Key) && Live(pair.Key.Item1) && Live(pair.Key.Item2)) Send(pair.Key, pair.Value, "Exit");
            contacts.Clear();
            foreach (var pair in touching) contacts[pair.Key] = pair.Value;
        }

        static bool Live(Collider c) => c && c.enabled && c.gameObject.activeInHierarchy;

        static void Move(Rigidbody body, float dt, Collider[] colliders, Rigidbody[] bodies)
        {
            Vector3 velocity = body.linearVelocity;
            if (body.useGravity) velocity += gravity * dt;
            velocity *= 1f / (1f + body.linearDamping * dt);
            body.position += Frozen(body, velocity * dt);
            Vector3 push = Vector3.zero;
            for (int i = 0; i < colliders.Length; i++)
            {
                if (bodies[i] != body || colliders[i].isTrigger) continue;
                for (int j = 0; j < colliders.Length; j++)
                {
                    Collider other = colliders[j];
                    if (bodies[j] == body || other.isTrigger || ignored.Contains(Key(colliders[i], other))) continue;
                    float s = Separation(colliders[i], other, out Vector3 direction, out _);
                    if (s >= 0f) continue;
                    push += direction * (bodies[j] != null && !bodies[j].isKinematic ? -s * 0.5f : -s);
                    velocity -= direction * Math.Min(0f, Vector3.Dot(velocity, direction));
                }
            }
            body.position += Frozen(body, push);
            body.linearVelocity = Frozen(body, velocity);
        }

        // A frozen position axis neither moves nor keeps speed.
        static Vector3 Frozen(Rigidbody body, Vector3 v)
        {
            for (int axis = 0; axis < 3; axis++)
                if (((int)body.constraints & (2 << axis)) != 0) v[axis] = 0f;
            return v;
        }

        static void Send((Collider a, Collider b) pair, bool trigger, string phase)
        {
            string name = (trigger ? "OnTrigger" : "OnCollision") + phase;
            float separation = Separation(pair.a, pair.b, out Vector3 normal, out Vector3 point);
            Deliver(pair.a, name, trigger ? pair.b : Hit(pair.b, point, normal, separation));
            Deliver(pair.b, name, trigger ? pair.a : Hit(pair.a, point, -normal, separation));
        }

        static Collision Hit(Collider other, Vector3 point, Vector3 normal, float separation) =>
            new Collision { collider = other, m_Contacts = new[] { new ContactPoint { point = point, normal = normal, separation = separation } } };

        // To the collider's object and, when the body is held higher up, to the body's object too.
        static void Deliver(Collider to, string name, object argument)
        {
            if (!to) return;
            Rigidbody body = to.attachedRigidbody;
            var targets = body != null && body.gameObject != to.gameObject ? new[] { to.gameObject, body.gameObject } : new[] { to.gameObject };
            foreach (GameObject target in targets)
                foreach (MonoBehaviour behaviour in target.GetComponents<MonoBehaviour>())
                    if (behaviour) PlayerLoopRunner.SendMessageTo(behaviour, name, argument);
        }
    }
}
