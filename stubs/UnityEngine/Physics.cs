/*
 * Stand-in for the Unity engine (not the engine's code): rigid bodies, colliders, terrain, the
 * physics step and the physics queries. A step integrates each body's forces, forces at a point
 * and torques with gravity and its principal inertia, then meets the static world: the body's
 * colliders are sampled as spheres and tested against boxes, spheres, capsules, triangle meshes
 * and the terrain heightfield, found through a grid of cached world boxes. Normal and friction
 * impulses stop the approach (also of contacts the step would reach), and a separate push takes
 * the body out of any overlap without adding speed. New contacts send OnCollisionEnter to the
 * body's object, entered triggers OnTriggerEnter to theirs. Raycasts and sphere casts answer from
 * the same shapes. Colliders with no Rigidbody above them are static: their shapes are cached and
 * taken never to move.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Register and Changed only set the dirty flag, and Refresh rebuilds the body part lists and
    /// the static grid lazily, before a step or a cast uses them. Step moves each body one at a
    /// time. For each body it samples its colliders, gathers contacts from the grid, solves
    /// velocities and then the overlap push, and moves the pose. OnTriggerEnter and
    /// OnCollisionEnter are held in the entered and pending lists and sent only after every body
    /// has moved. Query stamps each collider it visits, so a collider that fills several cells is
    /// returned once.
    /// </summary>
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum SimulationMode { FixedUpdate, Update, Script }

    public class Rigidbody : Component
    {
        internal Vector3 force, torque;
        /// <summary>The colliders that move with this body, as of the last change of colliders.</summary>
        internal readonly List<Collider> parts = new List<Collider>();
        public float mass { get; set; } = 1f;
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float maxAngularVelocity { get; set; } = 7f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        /// <summary>
        /// These two flags are only stored in this stub, so centerOfMass stays zero and
        /// inertiaTensor stays one unless they are set. Unity instead derives both from the
        /// attached colliders while the flags are on.
        /// </summary>
        public bool automaticCenterOfMass { get; set; } = true;
        public bool automaticInertiaTensor { get; set; } = true;
        public Vector3 centerOfMass { get; set; }
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
        /// <summary>
        /// interpolation, collisionDetectionMode and solverVelocityIterations below are only stored
        /// in this stub. In Unity they change how the drawn pose is smoothed and how fast-moving
        /// contacts are caught. solverIterations is read, but a step never runs fewer than four
        /// passes.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.position + transform.rotation * centerOfMass;

        internal override void OnAdded() => Physics.Register(this);
        internal override void OnDestroyed() => Physics.Changed();

        public void AddForce(Vector3 f) => AddForce(f, ForceMode.Force);
        public void AddForce(Vector3 f, ForceMode mode)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: force += f; break;
                case ForceMode.Acceleration: force += f * mass; break;
                case ForceMode.Impulse: linearVelocity += f / mass; break;
                default: linearVelocity += f; break;
            }
        }
        public void AddForceAtPosition(Vector3 f, Vector3 at, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            AddForce(f, mode);
            AddTorque(Vector3.Cross(at - worldCenterOfMass, f), mode);
        }
        public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            // ForceMode.Acceleration takes the default branch here, so the torque is later divided
            // by the inertia tensor. Unity's Acceleration mode ignores the inertia instead.
            switch (mode)
            {
                case ForceMode.Impulse: angularVelocity += InverseInertia(t); break;
                case ForceMode.VelocityChange: angularVelocity += t; break;
                default: torque += t; break;
            }
        }
        public void Sleep() { linearVelocity = Vector3.zero; angularVelocity = Vector3.zero; }

        /// <summary>World angular acceleration of a world torque through the principal inertia.</summary>
        internal Vector3 InverseInertia(Vector3 t)
        {
            Quaternion axes = transform.rotation * inertiaTensorRotation;
            Vector3 local = Quaternion.Inverse(axes) * t;
            Vector3 i = inertiaTensor;
            local = new Vector3(i.x > 0 ? local.x / i.x : 0, i.y > 0 ? local.y / i.y : 0, i.z > 0 ? local.z / i.z : 0);
            return axes * local;
        }

        /// <summary>Velocities from this step's forces and gravity; the forces are used up.</summary>
        internal void IntegrateVelocity(float dt)
        {
            Vector3 acceleration = force / Math.Max(mass, 1e-7f) + (useGravity ? Physics.gravity : Vector3.zero);
            linearVelocity = (linearVelocity + acceleration * dt) * Math.Max(0f, 1f - linearDamping * dt);
            angularVelocity = (angularVelocity + InverseInertia(torque) * dt) * Math.Max(0f, 1f - angularDamping * dt);
            force = torque = Vector3.zero;
        }

        /// <summary>Moves the pose about the centre of mass with the given velocities for one step.</summary>
        internal void IntegratePose(Vector3 v, Vector3 w, float dt)
        {
            Vector3 com = worldCenterOfMass + v * dt;
            Quaternion r = transform.rotation;
            float angle = w.magnitude * dt;
            if (angle > 0f) r = Quaternion.Normalize(Quaternion.AngleAxis(angle * Mathf.Rad2Deg, w) * r);
            transform.SetPositionAndRotation(com - r * centerOfMass, r);
        }
    }

    public class Collider : Component
    {
        static int serials;
        /// <summary>Names the collider in contact and trigger pairs.</summary>
        internal readonly int serial = ++serials;
        /// <summary>World shape of a static collider, made once; null until needed or after a change.</summary>
        internal PhysicsShape cached;
        /// <summary>The body it moves with (null for static), as of the last change of colliders.</summary>
        internal Rigidbody body;
        internal int mark;
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>World box around the collider's shape.</summary>
        public Bounds bounds => Physics.Make(this)?.bounds ?? new Bounds(transform.position, Vector3.zero);
        /// <summary>Enabled, alive and on an active object: only then does it collide or answer queries.</summary>
        internal bool Live => !destroyed && enabled && gameObject.activeInHierarchy;
        internal float Friction => 0.6f;

        internal override void OnAdded() => Physics.Register(this);
        internal override void OnDestroyed() => Physics.Changed();
        /// <summary>Drops the cached shape after its size or data changed.</summary>
        internal void Reshape() { cached = null; Physics.Changed(); }
    }


    public class BoxCollider : Collider
    {
        Vector3 boxSize = Vector3.one, boxCenter;
        public Vector3 size { get => boxSize; set { boxSize = value; Reshape(); } }
        public Vector3 center { get => boxCenter; set { boxCenter = value; Reshape(); } }
    }

    public class SphereCollider : Collider
    {
        float sphereRadius = 0.5f;
        Vector3 sphereCenter;
        public float radius { get => sphereRadius; set { sphereRadius = value; Reshape(); } }
        public Vector3 center { get => sphereCenter; set { sphereCenter = value; Reshape(); } }
    }

    public class CapsuleCollider : Collider
    {
        float capsuleRadius = 0.5f, capsuleHeight = 2f;
        int axis = 1;
        Vector3 capsuleCenter;
        public float radius { get => capsuleRadius; set { capsuleRadius = value; Reshape(); } }
        public float height { get => capsuleHeight; set { capsuleHeight = value; Reshape(); } }
        public int direction { get => axis; set { axis = value; Reshape(); } }
        public Vector3 center { get => capsuleCenter; set { capsuleCenter = value; Reshape(); } }
    }

    /// <summary>A triangle mesh, both faces solid.</summary>
    public class MeshCollider : Collider
    {
        Mesh mesh;
        public Mesh sharedMesh { get => mesh; set { mesh = value; Reshape(); } }
    }

    public class TerrainCollider : Collider
    {
        TerrainData data;
        public TerrainData terrainData { get => data; set { data = value; Reshape(); } }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Collider otherCollider { get; internal set; }
        public float separation { get; internal set; }
    }

    public class Collision
    {
        internal ContactPoint[] contacts = new ContactPoint[0];
        public Vector3 relativeVelocity { get; internal set; }
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody { get; internal set; }
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int index) => contacts[index];
        public Vector3 impulse { get; internal set; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static SimulationMode simulationMode { get; set; } = SimulationMode.FixedUpdate;
        public const int DefaultRaycastLayers = -5;

        /// <summary>Side of a broadphase cell in metres; colliders over more than MaxCells cells are kept apart.</summary>
        const float Cell = 8f;
        const int MaxCells = 1024;
        /// <summary>Contacts are gathered this far beyond touching, and count as touching within TouchGap.</summary>
        const float Skin = 0.01f, TouchGap = 0.005f;
        /// <summary>Overlap left alone, and the share of the rest pushed out per step.</summary>
        const float Slop = 0.001f, Push = 0.3f;

        static readonly List<Collider> colliders = new List<Collider>();
        static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        static readonly List<Rigidbody> registered = new List<Rigidbody>();
        static readonly List<Collider> statics = new List<Collider>();
        static readonly List<Collider> large = new List<Collider>();
        static readonly Dictionary<long, List<Collider>> cells = new Dictionary<long, List<Collider>>();
        static readonly Dictionary<Rigidbody, HashSet<Collider>> touching = new Dictionary<Rigidbody, HashSet<Collider>>(ReferenceEqualityComparer.Instance);
        static HashSet<long> inside = new HashSet<long>();
        static readonly Dictionary<long, (Collider trigger, Collider other)> entered = new Dictionary<long, (Collider, Collider)>();
        static readonly List<(GameObject target, Collision collision)> pending = new List<(GameObject, Collision)>();
        static readonly List<Collider> found = new List<Collider>();
        static readonly List<Sample> samples = new List<Sample>();
        static readonly List<Contact> contacts = new List<Contact>();
        static readonly List<SurfacePoint> near = new List<SurfacePoint>();
        static bool dirty = true;
        static int stamp;

        struct Sample
        {
            public Vector3 center;
            public float radius;
            public Collider collider;
        }

        sealed class Contact
        {
            public Vector3 point, normal, arm;
            public float separation, mass, friction, normalImpulse, pushImpulse;
            public Vector3 frictionImpulse;
            public Collider other;
        }

        internal static void ResetState()
        {
            gravity = new Vector3(0, -9.81f, 0);
            simulationMode = SimulationMode.FixedUpdate;
            colliders.Clear(); bodies.Clear(); registered.Clear(); statics.Clear(); large.Clear(); cells.Clear();
            touching.Clear(); inside.Clear();
            dirty = true;
        }

        internal static void Register(Collider collider) { colliders.Add(collider); dirty = true; }
        internal static void Register(Rigidbody body) { registered.Add(body); dirty = true; }
        /// <summary>A collider or body came, went or changed shape: the grid is rebuilt before the next use.</summary>
        internal static void Changed() => dirty = true;

        /// <summary>Sorts the colliders into bodies and the static grid after any change.</summary>
        static void Refresh()
        {
            if (!dirty) return;
            dirty = false;
            colliders.RemoveAll(c => c.destroyed);
            registered.RemoveAll(b => b.destroyed);
            bodies.Clear(); bodies.AddRange(registered);
            foreach (Rigidbody b in bodies) b.parts.Clear();
            statics.Clear(); large.Clear(); cells.Clear();
            foreach (Collider c in colliders)
            {
                c.body = c.attachedRigidbody;
                if (c.body != null) { c.body.parts.Add(c); c.cached = null; continue; }
                // A static collider keeps this cached shape until Reshape or another change clears
                // it, so moving its transform later does not move what bodies hit. Unity follows
                // moved static colliders.
                PhysicsShape shape = c.cached ??= Make(c);
                if (shape == null) continue;
                statics.Add(c);
                Bounds b = shape.bounds;
                int x0 = CellOf(b.min.x), x1 = CellOf(b.max.x), z0 = CellOf(b.min.z), z1 = CellOf(b.max.z);
                if ((long)(x1 - x0 + 1) * (z1 - z0 + 1) > MaxCells) { large.Add(c); continue; }
                for (int x = x0; x <= x1; x++)
                    for (int z = z0; z <= z1; z++)
                    {
                        long key = Key(x, z);
                        if (!cells.TryGetValue(key, out List<Collider> list)) cells[key] = list = new List<Collider>();
                        list.Add(c);
                    }
            }
        }

        static int CellOf(float v) => (int)Math.Floor(Math.Clamp(v / Cell, -1e6f, 1e6f));
        static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

        /// <summary>Static colliders whose world box meets the given box, each once.</summary>
        static List<Collider> Query(Bounds box)
        {
            found.Clear();
            stamp++;
            int x0 = CellOf(box.min.x), x1 = CellOf(box.max.x), z0 = CellOf(box.min.z), z1 = CellOf(box.max.z);
            if ((long)(x1 - x0 + 1) * (z1 - z0 + 1) > MaxCells)
            {
                foreach (Collider c in statics) Consider(c, box);
                return found;
            }
            foreach (Collider c in large) Consider(c, box);
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                    if (cells.TryGetValue(Key(x, z), out List<Collider> list))
                        foreach (Collider c in list) Consider(c, box);
            return found;
        }

        static void Consider(Collider c, Bounds box)
        {
            if (c.mark == stamp) return;
            c.mark = stamp;
            Bounds b = c.cached.bounds;
            if (b.min.x <= box.max.x && b.max.x >= box.min.x && b.min.y <= box.max.y && b.max.y >= box.min.y
                && b.min.z <= box.max.z && b.max.z >= box.min.z) found.Add(c);
        }

        /// <summary>Steps the simulation by hand (simulationMode Script).</summary>
        public static void Simulate(float step) => Step(step);

        /// <summary>One step of every body, then the trigger and collision messages it raised.</summary>
        internal static void Step(float dt)
        {
            if (dt <= 0f) return;
            Refresh();
            entered.Clear(); pending.Clear();
            // Each body is tested only against static colliders, never against other bodies, and
            // the layer collision matrix is not consulted. Unity does both.
            foreach (Rigidbody body in bodies.ToList())
            {
                if (body.destroyed || !body.gameObject.activeInHierarchy) { body.force = body.torque = Vector3.zero; continue; }
                StepBody(body, dt);
            }
            var now = new HashSet<long>(entered.Keys);
            // OnTriggerEnter goes only to the trigger's object here. Unity also sends it to the
            // entering collider's object, and it also sends OnTriggerStay and OnTriggerExit, which
            // this stub never raises.
            foreach (KeyValuePair<long, (Collider trigger, Collider other)> pair in entered)
                if (!inside.Contains(pair.Key) && pair.Value.trigger && pair.Value.other)
                    EngineLoop.SendToObject(pair.Value.trigger.gameObject, "OnTriggerEnter", pair.Value.other);
            inside = now;
            // OnCollisionEnter goes only to the moving body's object, not to the static collider's
            // object, unlike Unity. OnCollisionStay and OnCollisionExit are never sent.
            foreach ((GameObject target, Collision collision) in pending.ToList())
                EngineLoop.SendToObject(target, "OnCollisionEnter", collision);
        }

        static void StepBody(Rigidbody body, float dt)
        {
            samples.Clear();
            foreach (Collider c in body.parts)
                if (c.Live && !c.isTrigger) AddSamples(c, Make(c));
            if (!touching.TryGetValue(body, out HashSet<Collider> before))
                touching[body] = before = new HashSet<Collider>(ReferenceEqualityComparer.Instance);
            if (body.isKinematic)
            {
                body.force = body.torque = Vector3.zero;
                before.Clear();
                if (samples.Count > 0) Triggers(Query(Around(0f)), body.worldCenterOfMass, Quaternion.identity, body.worldCenterOfMass);
                return;
            }
            body.IntegrateVelocity(dt);
            Vector3 com = body.worldCenterOfMass, v = body.linearVelocity, w = body.angularVelocity, approach = v;
            Quaternion start = body.transform.rotation, axes = start * body.inertiaTensorRotation, back = Quaternion.Inverse(axes);
            Vector3 i = body.inertiaTensor;
            Vector3 invI = new Vector3(i.x > 0 ? 1f / i.x : 0, i.y > 0 ? 1f / i.y : 0, i.z > 0 ? 1f / i.z : 0);
            float invM = 1f / Math.Max(body.mass, 1e-7f);
            Vector3 Turn(Vector3 t) => axes * Vector3.Scale(invI, back * t);

            float extent = 0f;
            foreach (Sample s in samples) extent = Math.Max(extent, (s.center - com).magnitude + s.radius);
            float travel = (v.magnitude + w.magnitude * extent) * dt;
            List<Collider> candidates = Query(Around(travel + Skin));
            contacts.Clear();
            foreach (Collider other in candidates)
            {
                if (other.isTrigger || !other.Live) continue;
                PhysicsShape shape = other.cached;
                foreach (Sample s in samples)
                {
                    float reach = s.radius + travel + Skin;
                    if (shape.bounds.SqrDistance(s.center) > reach * reach) continue;
                    near.Clear();
                    shape.Near(s.center, reach, near);
                    foreach (SurfacePoint t in near)
                    {
                        var c = new Contact { normal = t.normal, point = t.point, separation = t.distance - s.radius, other = other };
                        c.arm = s.center - t.normal * s.radius - com;
                        Vector3 rn = Vector3.Cross(c.arm, c.normal);
                        c.mass = invM + Vector3.Dot(rn, Turn(rn));
                        c.friction = (s.collider.Friction + other.Friction) * 0.5f;
                        contacts.Add(c);
                    }
                }
            }

            void Apply(Contact c, Vector3 impulse, ref Vector3 linear, ref Vector3 angular)
            {
                linear += impulse * invM;
                angular += Turn(Vector3.Cross(c.arm, impulse));
            }
            int iterations = Math.Max(4, body.solverIterations);
            for (int n = 0; n < iterations && contacts.Count > 0; n++)
                foreach (Contact c in contacts)
                {
                    // The normal speed may close at most the gap left at the start of the step.
                    float vn = Vector3.Dot(v + Vector3.Cross(w, c.arm), c.normal);
                    float allowed = c.separation > 0f ? -c.separation / dt : 0f;
                    float total = Math.Max(0f, c.normalImpulse + (allowed - vn) / c.mass);
                    Apply(c, c.normal * (total - c.normalImpulse), ref v, ref w);
                    c.normalImpulse = total;
                    // Friction opposes sliding, up to the friction share of the normal impulse.
                    Vector3 slide = v + Vector3.Cross(w, c.arm);
                    slide -= c.normal * Vector3.Dot(slide, c.normal);
                    float speed = slide.magnitude;
                    if (speed < 1e-7f) continue;
                    Vector3 along = slide / speed, rt = Vector3.Cross(c.arm, along);
                    Vector3 held = c.frictionImpulse - along * (speed / (invM + Vector3.Dot(rt, Turn(rt))));
                    held -= c.normal * Vector3.Dot(held, c.normal);
                    held = Vector3.ClampMagnitude(held, c.friction * c.normalImpulse);
                    Apply(c, held - c.frictionImpulse, ref v, ref w);
                    c.frictionImpulse = held;
                }
            if (w.magnitude > body.maxAngularVelocity) w = w.normalized * body.maxAngularVelocity;
            // Overlap is removed by a push that moves the pose but leaves no speed behind.
            Vector3 pv = Vector3.zero, pw = Vector3.zero;
            for (int n = 0; n < iterations; n++)
                foreach (Contact c in contacts)
                {
                    if (c.separation >= -Slop) continue;
                    float vn = Vector3.Dot(pv + Vector3.Cross(pw, c.arm), c.normal);
                    float total = Math.Max(0f, c.pushImpulse + (Push * (-c.separation - Slop) / dt - vn) / c.mass);
                    Apply(c, c.normal * (total - c.pushImpulse), ref pv, ref pw);
                    c.pushImpulse = total;
                }
            body.linearVelocity = v;
            body.angularVelocity = w;
            body.IntegratePose(v + pv, w + pw, dt);
            Triggers(candidates, com, body.transform.rotation * Quaternion.Inverse(start), body.worldCenterOfMass);

            // Contacts touching now (or stopped short of a hit this step) that were not touching
            // before raise OnCollisionEnter with the speed they met at.
            var now = new HashSet<Collider>(ReferenceEqualityComparer.Instance);
            foreach (IGrouping<Collider, Contact> group in contacts.Where(c => c.separation <= TouchGap || c.normalImpulse > 0f).GroupBy(c => c.other))
            {
                now.Add(group.Key);
                if (before.Contains(group.Key)) continue;
                Vector3 impulse = Vector3.zero;
                foreach (Contact c in group) impulse += c.normal * c.normalImpulse;
                pending.Add((body.gameObject, new Collision
                {
                    relativeVelocity = -approach, collider = group.Key, impulse = impulse,
                    contacts = group.Select(c => new ContactPoint { point = c.point, normal = c.normal, otherCollider = c.other, separation = c.separation }).ToArray()
                }));
            }
            touching[body] = now;
        }

        /// <summary>World box around the body's samples, widened by the given margin.</summary>
        static Bounds Around(float margin)
        {
            Vector3 lo = Vector3.one * float.MaxValue, hi = Vector3.one * float.MinValue;
            foreach (Sample s in samples)
            {
                lo = Vector3.Min(lo, s.center - Vector3.one * s.radius);
                hi = Vector3.Max(hi, s.center + Vector3.one * s.radius);
            }
            if (samples.Count == 0) lo = hi = Vector3.zero;
            var box = new Bounds((lo + hi) * 0.5f, hi - lo);
            box.extents += Vector3.one * margin;
            return box;
        }

        /// <summary>Trigger colliders met by the samples anywhere on their way through this step.</summary>
        static void Triggers(List<Collider> candidates, Vector3 from, Quaternion turn, Vector3 to)
        {
            foreach (Collider trigger in candidates)
            {
                if (!trigger.isTrigger || !trigger.Live) continue;
                foreach (Sample s in samples)
                {
                    long key = ((long)trigger.serial << 32) | (uint)s.collider.serial;
                    if (entered.ContainsKey(key)) continue;
                    if (trigger.cached.Passes(s.center, to + turn * (s.center - from), s.radius)) entered[key] = (trigger, s.collider);
                }
            }
        }

        /// <summary>Covers a body's collider with spheres: one, a row along a capsule, or a shell filling a box.</summary>
        static void AddSamples(Collider c, PhysicsShape shape)
        {
            switch (shape)
            {
                case SphereShape sphere:
                    samples.Add(new Sample { center = sphere.center, radius = sphere.radius, collider = c });
                    break;
                case CapsuleShape capsule:
                {
                    float length = (capsule.b - capsule.a).magnitude;
                    int n = length < 1e-6f ? 1 : Math.Clamp(1 + (int)Math.Ceiling(length / Math.Max(capsule.radius, 1e-4f)), 2, 8);
                    for (int k = 0; k < n; k++)
                        samples.Add(new Sample { center = Vector3.Lerp(capsule.a, capsule.b, n == 1 ? 0.5f : k / (n - 1f)), radius = capsule.radius, collider = c });
                    break;
                }
                case BoxShape box:
                {
                    float r = Math.Min(box.half.x, Math.Min(box.half.y, box.half.z));
                    var counts = new int[3];
                    var spans = new float[3];
                    for (int k = 0; k < 3; k++)
                    {
                        spans[k] = box.half[k] - r;
                        counts[k] = spans[k] < 1e-6f ? 1 : Math.Clamp(1 + (int)Math.Ceiling(spans[k] / Math.Max(r, 1e-4f)), 2, 8);
                    }
                    for (int x = 0; x < counts[0]; x++)
                        for (int y = 0; y < counts[1]; y++)
                            for (int z = 0; z < counts[2]; z++)
                            {
                                bool shell = x == 0 || x == counts[0] - 1 || y == 0 || y == counts[1] - 1 || z == 0 || z == counts[2] - 1;
                                if (!shell) continue;
                                Vector3 p = box.center;
                                int[] index = { x, y, z };
                                for (int k = 0; k < 3; k++)
                                    if (counts[k] > 1) p += box.axes[k] * (-spans[k] + 2f * spans[k] * index[k] / (counts[k] - 1));
                                samples.Add(new Sample { center = p, radius = r, collider = c });
                            }
                    break;
                }
            }
        }

        /// <summary>The collider's shape where it stands now, in world space; null without one.</summary>
        internal static PhysicsShape Make(Collider c)
        {
            Matrix4x4 m = c.transform.localToWorldMatrix;
            Vector3 Scale(int k) { Vector3 unit = Vector3.zero; unit[k] = 1f; return m.MultiplyVector(unit); }
            switch (c)
            {
                case BoxCollider box:
                {
                    var axes = new Vector3[3];
                    Vector3 half = Vector3.zero;
                    for (int k = 0; k < 3; k++)
                    {
                        Vector3 a = Scale(k);
                        float length = a.magnitude;
                        half[k] = length * Math.Abs(box.size[k]) * 0.5f;
                        axes[k] = length > 1e-9f ? a / length : Vector3.zero;
                    }
                    return new BoxShape(m.MultiplyPoint3x4(box.center), axes, half);
                }
                case SphereCollider sphere:
                {
                    float scale = Math.Max(Scale(0).magnitude, Math.Max(Scale(1).magnitude, Scale(2).magnitude));
                    return new SphereShape(m.MultiplyPoint3x4(sphere.center), Math.Abs(sphere.radius) * scale);
                }
                case CapsuleCollider capsule:
                {
                    int d = Math.Clamp(capsule.direction, 0, 2);
                    Vector3 axis = Scale(d);
                    float along = axis.magnitude, across = Math.Max(Scale((d + 1) % 3).magnitude, Scale((d + 2) % 3).magnitude);
                    float radius = Math.Abs(capsule.radius) * across;
                    float half = Math.Max(Math.Abs(capsule.height) * 0.5f * along, radius) - radius;
                    Vector3 center = m.MultiplyPoint3x4(capsule.center), unit = along > 1e-9f ? axis / along : Vector3.zero;
                    return new CapsuleShape(center - unit * half, center + unit * half, radius);
                }
                case MeshCollider mesh:
                    return mesh.sharedMesh != null && mesh.sharedMesh.vertexCount > 0 ? new MeshShape(mesh.sharedMesh, m) : null;
                case TerrainCollider terrain:
                    return terrain.terrainData != null ? new TerrainShape(c.transform.position, terrain.terrainData) : null;
            }
            return null;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        /// <summary>The first collider a sphere moving from origin meets; colliders it starts inside are not reported.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, direction, Math.Max(radius, 0f), maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }


        /// <summary>One hit per collider along the way, nearest first.</summary>
        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            float length = direction.magnitude;
            if (length < 1e-9f || !(maxDistance >= 0f)) return hits;
            Refresh();
            Vector3 d = direction / length;
            // Every ray and sphere cast stops at 100000 metres, even when maxDistance is infinite.
            // Unity casts without that limit.
            float far = Math.Min(maxDistance, 1e5f);
            Vector3 end = origin + d * far;
            var span = new Bounds((origin + end) * 0.5f, Vector3.Max(origin, end) - Vector3.Min(origin, end));
            span.extents += Vector3.one * (radius + Skin);
            var candidates = new List<Collider>(Query(span));
            foreach (Rigidbody body in bodies) candidates.AddRange(body.parts);
            foreach (Collider c in candidates)
            {
                if (!c.Live || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                PhysicsShape shape = c.body == null ? c.cached : Make(c);
                if (shape == null || !Crosses(shape.bounds, radius + Skin, origin, d, far)) continue;
                if (shape.Cast(origin, d, radius, far, out float t, out Vector3 point, out Vector3 normal))
                    hits.Add(new RaycastHit { collider = c, distance = t, point = point, normal = normal });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        /// <summary>Whether the segment from o along d for length meets the box widened by margin.</summary>
        internal static bool Crosses(Bounds box, float margin, Vector3 o, Vector3 d, float length) => Span(box, margin, o, d, length, out _, out _);

        /// <summary>The part of the segment from o along d for length inside the box widened by margin.</summary>
        internal static bool Span(Bounds box, float margin, Vector3 o, Vector3 d, float length, out float enter, out float leave)
        {
            Vector3 lo = box.min - Vector3.one * margin, hi = box.max + Vector3.one * margin;
            enter = 0f; leave = length;
            for (int k = 0; k < 3; k++)
            {
                if (Math.Abs(d[k]) < 1e-12f)
                {
                    if (o[k] < lo[k] || o[k] > hi[k]) return false;
                    continue;
                }
                float t1 = (lo[k] - o[k]) / d[k], t2 = (hi[k] - o[k]) / d[k];
                enter = Math.Max(enter, Math.Min(t1, t2));
                leave = Math.Min(leave, Math.Max(t1, t2));
                if (enter > leave) return false;
            }
            return true;
        }
    }

    /// <summary>A point on a surface near a query point: the normal points from the surface to the query point, distance is negative inside.</summary>
    internal struct SurfacePoint
    {
        public Vector3 point, normal;
        public float distance;
        public SurfacePoint(Vector3 point, Vector3 normal, float distance) { this.point = point; this.normal = normal; this.distance = distance; }
    }

    /// <summary>A collider's shape in world space with its box, nearest points and ray hits.</summary>
    internal abstract class PhysicsShape
    {
        internal Bounds bounds;

        /// <summary>Surface points within reach of p; solids give the one nearest, meshes up to three facing different ways.</summary>
        internal abstract void Near(Vector3 p, float reach, List<SurfacePoint> found);

        internal virtual bool Nearest(Vector3 p, float reach, out SurfacePoint touch)
        {
            var found = new List<SurfacePoint>();
            Near(p, reach, found);
            touch = default;
            if (found.Count == 0) return false;
            touch = found.OrderBy(t => t.distance).First();
            return true;
        }

        /// <summary>The first hit along a ray that starts outside the shape.</summary>
        internal virtual bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal) => March(o, d, 0f, max, out t, out _, out normal);

        internal bool Cast(Vector3 o, Vector3 d, float radius, float max, out float t, out Vector3 point, out Vector3 normal)
        {
            if (radius <= 0f)
            {
                point = default;
                if (!Ray(o, d, max, out t, out normal)) return false;
                point = o + d * t;
                return true;
            }
            return March(o, d, radius, max, out t, out point, out normal);
        }

        /// <summary>Moves a sphere along the ray by the free distance around it until it touches.</summary>
        bool March(Vector3 o, Vector3 d, float radius, float max, out float t, out Vector3 point, out Vector3 normal)
        {
            t = 0f; point = normal = default;
            for (int i = 0; i < 96; i++)
            {
                if (!Nearest(o + d * t, max - t + radius + 0.01f, out SurfacePoint touch)) return false;
                float gap = touch.distance - radius;
                if (i == 0 && gap < 0f) return false;
                if (gap < 1e-3f) { point = touch.point; normal = touch.normal; return true; }
                t += gap;
                if (t > max) return false;
            }
            return false;
        }

        /// <summary>Whether a sphere of radius r meets the shape on its way from a to b.</summary>
        internal virtual bool Passes(Vector3 a, Vector3 b, float r)
        {
            float length = (b - a).magnitude;
            int n = Math.Clamp((int)Math.Ceiling(length / Math.Max(r, 0.05f)), 1, 16);
            for (int i = 0; i <= n; i++)
                if (Nearest(Vector3.Lerp(a, b, i / (float)n), r, out SurfacePoint touch) && touch.distance <= r) return true;
            return false;
        }

        internal static Bounds Box(Vector3 lo, Vector3 hi) => new Bounds((lo + hi) * 0.5f, hi - lo);
    }

    internal sealed class BoxShape : PhysicsShape
    {
        internal readonly Vector3 center, half;
        internal readonly Vector3[] axes;

        internal BoxShape(Vector3 center, Vector3[] axes, Vector3 half)
        {
            this.center = center; this.axes = axes; this.half = half;
            Vector3 reach = Vector3.zero;
            for (int k = 0; k < 3; k++)
                reach += new Vector3(Math.Abs(axes[k].x), Math.Abs(axes[k].y), Math.Abs(axes[k].z)) * half[k];
            bounds = new Bounds(center, reach * 2f);
        }

        Vector3 Local(Vector3 p) { Vector3 d = p - center; return new Vector3(Vector3.Dot(d, axes[0]), Vector3.Dot(d, axes[1]), Vector3.Dot(d, axes[2])); }
        Vector3 World(Vector3 l) => center + axes[0] * l.x + axes[1] * l.y + axes[2] * l.z;

        internal override void Near(Vector3 p, float reach, List<SurfacePoint> found)
        {
            Vector3 l = Local(p), q = Vector3.Max(-half, Vector3.Min(half, l));
            if (q.x == l.x && q.y == l.y && q.z == l.z)
            {
                // Inside: out through the nearest face.
                int k = 0;
                for (int j = 1; j < 3; j++) if (half[j] - Math.Abs(l[j]) < half[k] - Math.Abs(l[k])) k = j;
                float depth = half[k] - Math.Abs(l[k]);
                Vector3 normal = axes[k] * (l[k] >= 0f ? 1f : -1f);
                found.Add(new SurfacePoint(p + normal * depth, normal, -depth));
                return;
            }
            Vector3 point = World(q), away = p - point;
            float distance = away.magnitude;
            if (distance <= reach) found.Add(new SurfacePoint(point, away / distance, distance));
        }

        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            Vector3 lo = Local(o), ld = new Vector3(Vector3.Dot(d, axes[0]), Vector3.Dot(d, axes[1]), Vector3.Dot(d, axes[2]));
            float enter = float.NegativeInfinity, leave = float.PositiveInfinity;
            int face = -1;
            t = 0f; normal = default;
            for (int k = 0; k < 3; k++)
            {
                if (Math.Abs(ld[k]) < 1e-12f)
                {
                    if (Math.Abs(lo[k]) > half[k]) return false;
                    continue;
                }
                float t1 = (-half[k] - lo[k]) / ld[k], t2 = (half[k] - lo[k]) / ld[k];
                if (Math.Min(t1, t2) > enter) { enter = Math.Min(t1, t2); face = k; }
                leave = Math.Min(leave, Math.Max(t1, t2));
            }
            if (face < 0 || enter > leave || enter < 0f || enter > max) return false;
            t = enter;
            normal = axes[face] * (ld[face] > 0f ? -1f : 1f);
            return true;
        }

        internal override bool Passes(Vector3 a, Vector3 b, float r)
        {
            Vector3 la = Local(a), ld = Local(b) - la;
            float enter = 0f, leave = 1f;
            for (int k = 0; k < 3; k++)
            {
                float h = half[k] + r;
                if (Math.Abs(ld[k]) < 1e-9f)
                {
                    if (Math.Abs(la[k]) > h) return false;
                    continue;
                }
                float t1 = (-h - la[k]) / ld[k], t2 = (h - la[k]) / ld[k];
                enter = Math.Max(enter, Math.Min(t1, t2));
                leave = Math.Min(leave, Math.Max(t1, t2));
                if (enter > leave) return false;
            }
            return true;
        }
    }

    internal sealed class SphereShape : PhysicsShape
    {
        internal readonly Vector3 center;
        internal readonly float radius;

        internal SphereShape(Vector3 center, float radius)
        {
            this.center = center; this.radius = radius;
            bounds = new Bounds(center, Vector3.one * radius * 2f);
        }

        internal override void Near(Vector3 p, float reach, List<SurfacePoint> found)
        {
            Vector3 away = p - center;
            float length = away.magnitude;
            Vector3 normal = length > 1e-7f ? away / length : Vector3.up;
            if (length - radius <= reach) found.Add(new SurfacePoint(center + normal * radius, normal, length - radius));
        }

        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            Vector3 m = o - center;
            float b = Vector3.Dot(m, d), c = m.sqrMagnitude - radius * radius;
            t = 0f; normal = default;
            if (c <= 0f || b > 0f) return false;
            float disc = b * b - c;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            if (t > max) return false;
            normal = (o + d * t - center).normalized;
            return true;
        }
    }

    internal sealed class CapsuleShape : PhysicsShape
    {
        internal readonly Vector3 a, b;
        internal readonly float radius;

        internal CapsuleShape(Vector3 a, Vector3 b, float radius)
        {
            this.a = a; this.b = b; this.radius = radius;
            bounds = Box(Vector3.Min(a, b) - Vector3.one * radius, Vector3.Max(a, b) + Vector3.one * radius);
        }

        internal override void Near(Vector3 p, float reach, List<SurfacePoint> found)
        {
            Vector3 ab = b - a;
            float s = ab.sqrMagnitude > 1e-12f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            Vector3 axis = a + ab * s, away = p - axis;
            float length = away.magnitude;
            Vector3 normal = length > 1e-7f ? away / length : Vector3.up;
            if (length - radius <= reach) found.Add(new SurfacePoint(axis + normal * radius, normal, length - radius));
        }
    }

    /// <summary>Triangles in world space under a tree of boxes, made on first use.</summary>
    internal sealed class MeshShape : PhysicsShape
    {
        struct Node
        {
            public Bounds box;
            public int start, count, right;
        }

        readonly Mesh mesh;
        readonly Matrix4x4 matrix;
        Vector3[] points;
        int[] triangles, order;
        float[] keys;
        Node[] nodes;
        static readonly int[] stack = new int[128];
        static readonly List<SurfacePoint> close = new List<SurfacePoint>();

        internal MeshShape(Mesh mesh, Matrix4x4 matrix)
        {
            this.mesh = mesh; this.matrix = matrix;
            Bounds local = mesh.bounds;
            Vector3 lo = Vector3.one * float.MaxValue, hi = Vector3.one * float.MinValue;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 w = matrix.MultiplyPoint3x4(corner);
                lo = Vector3.Min(lo, w); hi = Vector3.Max(hi, w);
            }
            bounds = Box(lo, hi);
        }

        void Build()
        {
            if (nodes != null) return;
            Vector3[] local = mesh.VertexData;
            points = new Vector3[local.Length];
            for (int i = 0; i < local.Length; i++) points[i] = matrix.MultiplyPoint3x4(local[i]);
            triangles = mesh.AllTriangles.ToArray();
            int count = triangles.Length / 3;
            order = Enumerable.Range(0, count).ToArray();
            keys = new float[count];
            var list = new List<Node>();
            if (count > 0) Split(0, count, list);
            nodes = list.ToArray();
        }

        int Split(int start, int count, List<Node> list)
        {
            Vector3 lo = Vector3.one * float.MaxValue, hi = Vector3.one * float.MinValue;
            for (int i = start; i < start + count; i++)
                for (int j = 0; j < 3; j++)
                {
                    Vector3 p = points[triangles[order[i] * 3 + j]];
                    lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p);
                }
            int id = list.Count;
            list.Add(new Node { box = Box(lo, hi), start = start, count = count });
            if (count <= 6) return id;
            Vector3 size = hi - lo;
            int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            for (int i = start; i < start + count; i++)
            {
                int t = order[i] * 3;
                keys[i] = points[triangles[t]][axis] + points[triangles[t + 1]][axis] + points[triangles[t + 2]][axis];
            }
            Array.Sort(keys, order, start, count);
            int half = count / 2;
            Split(start, half, list);
            int right = Split(start + half, count - half, list);
            list[id] = new Node { box = list[id].box, start = start, count = 0, right = right };
            return id;
        }

        /// <summary>Visits the triangles of every leaf the test lets through.</summary>
        void Visit(Func<Bounds, bool> enter, Action<int> triangle)
        {
            Build();
            if (nodes.Length == 0) return;
            int top = 0;
            stack[top++] = 0;
            while (top > 0)
            {
                int id = stack[--top];
                Node node = nodes[id];
                if (!enter(node.box)) continue;
                if (node.count > 0)
                {
                    for (int i = node.start; i < node.start + node.count; i++) triangle(order[i] * 3);
                    continue;
                }
                stack[top++] = node.right;
                stack[top++] = id + 1;
            }
        }

        internal override void Near(Vector3 p, float reach, List<SurfacePoint> found)
        {
            close.Clear();
            Visit(box => box.SqrDistance(p) <= reach * reach, t =>
            {
                Vector3 a = points[triangles[t]], b = points[triangles[t + 1]], c = points[triangles[t + 2]];
                Vector3 q = Closest(p, a, b, c), away = p - q;
                float distance = away.magnitude;
                if (distance > reach) return;
                Vector3 normal = distance > 1e-6f ? away / distance : Vector3.Cross(b - a, c - a).normalized;
                close.Add(new SurfacePoint(q, normal, distance));
            });
            int first = found.Count;
            foreach (SurfacePoint touch in close.OrderBy(x => x.distance))
            {
                bool apart = true;
                for (int i = first; i < found.Count; i++) if (Vector3.Dot(found[i].normal, touch.normal) > 0.9f) apart = false;
                if (apart) found.Add(touch);
                if (found.Count - first == 3) break;
            }
        }

        internal override bool Nearest(Vector3 p, float reach, out SurfacePoint touch)
        {
            float best = reach * reach;
            SurfacePoint result = default;
            bool any = false;
            Visit(box => box.SqrDistance(p) <= best, t =>
            {
                Vector3 a = points[triangles[t]], b = points[triangles[t + 1]], c = points[triangles[t + 2]];
                Vector3 q = Closest(p, a, b, c), away = p - q;
                if (away.sqrMagnitude > best) return;
                best = away.sqrMagnitude;
                float distance = away.magnitude;
                result = new SurfacePoint(q, distance > 1e-6f ? away / distance : Vector3.Cross(b - a, c - a).normalized, distance);
                any = true;
            });
            touch = result;
            return any;
        }

        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            float best = max;
            Vector3 face = default;
            bool any = false;
            Visit(box => Physics.Crosses(box, 1e-4f, o, d, best), i =>
            {
                Vector3 a = points[triangles[i]], b = points[triangles[i + 1]], c = points[triangles[i + 2]];
                Vector3 e1 = b - a, e2 = c - a, pv = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, pv);
                if (Math.Abs(det) < 1e-12f) return;
                Vector3 tv = o - a;
                float u = Vector3.Dot(tv, pv) / det;
                if (u < 0f || u > 1f) return;
                Vector3 qv = Vector3.Cross(tv, e1);
                float v = Vector3.Dot(d, qv) / det, at = Vector3.Dot(e2, qv) / det;
                if (v < 0f || u + v > 1f || at < 0f || at > best) return;
                best = at; any = true;
                face = Vector3.Cross(e1, e2).normalized;
                if (Vector3.Dot(face, d) > 0f) face = -face;
            });
            t = best; normal = face;
            return any;
        }

        /// <summary>The point of triangle abc nearest to p.</summary>
        static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }
    }

    /// <summary>The heightfield of a terrain, solid below its surface, at the terrain object's position.</summary>
    internal sealed class TerrainShape : PhysicsShape
    {
        readonly Vector3 origin;
        readonly TerrainData data;

        internal TerrainShape(Vector3 origin, TerrainData data)
        {
            this.origin = origin; this.data = data;
            data.HeightRange(out float lo, out float hi);
            bounds = Box(origin + new Vector3(0, lo, 0), origin + new Vector3(data.size.x, hi, data.size.z));
        }

        bool Over(Vector3 p, out float u, out float v)
        {
            u = (p.x - origin.x) / data.size.x; v = (p.z - origin.z) / data.size.z;
            return u >= 0f && u <= 1f && v >= 0f && v <= 1f;
        }

        float Height(float u, float v) => origin.y + data.GetInterpolatedHeight(u, v);

        internal override void Near(Vector3 p, float reach, List<SurfacePoint> found)
        {
            if (!Over(p, out float u, out float v)) return;
            Vector3 normal = data.GetInterpolatedNormal(u, v);
            float distance = (p.y - Height(u, v)) * normal.y;
            if (distance <= reach) found.Add(new SurfacePoint(p - normal * distance, normal, distance));
        }

        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            t = 0f; normal = default;
            float Above(float at)
            {
                Vector3 p = o + d * at;
                return Over(p, out float u, out float v) ? p.y - Height(u, v) : float.PositiveInfinity;
            }
            if (Above(0f) < 0f || !Physics.Span(bounds, 0f, o, d, max, out float before, out max)) return false;
            float step = Math.Min(data.size.x, data.size.z) / Math.Max(1, data.heightmapResolution - 1) * 0.5f;
            for (float at = before + step; ; at += step)
            {
                float now = Math.Min(at, max);
                if (Above(now) <= 0f)
                {
                    float lo = before, hi = now;
                    for (int i = 0; i < 24; i++) { float mid = (lo + hi) * 0.5f; if (Above(mid) > 0f) lo = mid; else hi = mid; }
                    t = hi;
                    Over(o + d * t, out float u, out float v);
                    normal = data.GetInterpolatedNormal(u, v);
                    return true;
                }
                if (now >= max) return false;
                before = now;
            }
        }
    }

    public class TerrainLayer : Object
    {
        public Texture2D diffuseTexture { get; set; }
        public Vector2 tileSize { get; set; } = Vector2.one;
        public float smoothness { get; set; }
    }

    /// <summary>Heights (0..1 of size.y) on a square grid over size.x by size.z, from the terrain's origin.</summary>
    public class TerrainData : Object
    {
        float[,] heights = new float[33, 33];
        int resolution = 33;
        float lowest, highest;
        public int heightmapResolution
        {
            get => resolution;
            set { resolution = Mathf.Clamp(value, 33, 4097); heights = new float[resolution, resolution]; lowest = highest = 0f; }
        }
        public Vector3 size { get; set; } = new Vector3(1000, 600, 1000);
        public int alphamapResolution { get; set; } = 512;
        public TerrainLayer[] terrainLayers { get; set; } = new TerrainLayer[0];
        float[,,] alphamaps;

        /// <summary>heights[y, x]: y runs along z, x along x, as in the engine.</summary>
        public void SetHeights(int xBase, int yBase, float[,] values)
        {
            for (int y = 0; y < values.GetLength(0); y++)
                for (int x = 0; x < values.GetLength(1); x++)
                    if (yBase + y < resolution && xBase + x < resolution)
                        heights[yBase + y, xBase + x] = Mathf.Clamp01(values[y, x]);
            lowest = 1f; highest = 0f;
            foreach (float h in heights) { lowest = Math.Min(lowest, h); highest = Math.Max(highest, h); }
        }
        /// <summary>
        /// This stub ignores x and y and keeps the given array itself in place of the whole map.
        /// Nothing reads it back. Unity copies the values into the region that starts at x and y.
        /// </summary>
        public void SetAlphamaps(int x, int y, float[,,] map) => alphamaps = map;

        /// <summary>Lowest and highest height in metres.</summary>
        internal void HeightRange(out float lo, out float hi) { lo = lowest * size.y; hi = highest * size.y; }

        /// <summary>Bilinear height in metres at normalised coordinates.</summary>
        public float GetInterpolatedHeight(float u, float v)
        {
            float fx = Mathf.Clamp01(u) * (resolution - 1), fz = Mathf.Clamp01(v) * (resolution - 1);
            int x0 = Math.Min((int)fx, resolution - 2), z0 = Math.Min((int)fz, resolution - 2);
            float tx = fx - x0, tz = fz - z0;
            float h = Mathf.LerpUnclamped(
                Mathf.LerpUnclamped(heights[z0, x0], heights[z0, x0 + 1], tx),
                Mathf.LerpUnclamped(heights[z0 + 1, x0], heights[z0 + 1, x0 + 1], tx), tz);
            return h * size.y;
        }

        public Vector3 GetInterpolatedNormal(float u, float v)
        {
            float du = 1f / (resolution - 1), dv = du;
            float hx = GetInterpolatedHeight(u + du, v) - GetInterpolatedHeight(u - du, v);
            float hz = GetInterpolatedHeight(u, v + dv) - GetInterpolatedHeight(u, v - dv);
            return new Vector3(-hx / (2 * du * size.x), 1f, -hz / (2 * dv * size.z)).normalized;
        }

        public float GetSteepness(float u, float v) => Vector3.Angle(GetInterpolatedNormal(u, v), Vector3.up);
    }

    public class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        public float heightmapPixelError { get; set; } = 5f;
        public float basemapDistance { get; set; } = 1000f;
        public bool drawInstanced { get; set; }
        public Material materialTemplate { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        /// <summary>Height in metres above the terrain's origin at a world point.</summary>
        public float SampleHeight(Vector3 worldPosition)
        {
            if (terrainData == null) return 0f;
            Vector3 local = worldPosition - transform.position;
            return terrainData.GetInterpolatedHeight(local.x / terrainData.size.x, local.z / terrainData.size.z);
        }

        public static GameObject CreateTerrainGameObject(TerrainData data)
        {
            var go = new GameObject("Terrain");
            go.AddComponent<Terrain>().terrainData = data;
            go.AddComponent<TerrainCollider>().terrainData = data;
            return go;
        }
    }
}
