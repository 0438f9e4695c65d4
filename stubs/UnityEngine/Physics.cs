/*
 * Stand-in for the Unity engine (not the engine's code): rigid bodies, colliders, terrain and the
 * physics step. Bodies integrate forces, forces at a point and torques each step with gravity and
 * their principal inertia; the terrain keeps its heights and samples them bilinearly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum SimulationMode { FixedUpdate, Update, Script }

    public class Rigidbody : Component
    {
        internal Vector3 force, torque;
        public float mass { get; set; } = 1f;
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float maxAngularVelocity { get; set; } = 7f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool automaticCenterOfMass { get; set; } = true;
        public bool automaticInertiaTensor { get; set; } = true;
        public Vector3 centerOfMass { get; set; }
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.position + transform.rotation * centerOfMass;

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
            switch (mode)
            {
                case ForceMode.Impulse: angularVelocity += InverseInertia(t); break;
                case ForceMode.VelocityChange: angularVelocity += t; break;
                default: torque += t; break;
            }
        }
        public void AddRelativeForce(Vector3 f, ForceMode mode = ForceMode.Force) => AddForce(transform.rotation * f, mode);
        public void AddRelativeTorque(Vector3 t, ForceMode mode = ForceMode.Force) => AddTorque(transform.rotation * t, mode);
        public void MovePosition(Vector3 p) => position = p;
        public void MoveRotation(Quaternion r) => rotation = r;
        public void Sleep() { linearVelocity = Vector3.zero; angularVelocity = Vector3.zero; }
        public void WakeUp() { }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        /// <summary>World angular acceleration of a world torque through the principal inertia.</summary>
        internal Vector3 InverseInertia(Vector3 t)
        {
            Quaternion axes = transform.rotation * inertiaTensorRotation;
            Vector3 local = Quaternion.Inverse(axes) * t;
            Vector3 i = inertiaTensor;
            local = new Vector3(i.x > 0 ? local.x / i.x : 0, i.y > 0 ? local.y / i.y : 0, i.z > 0 ? local.z / i.z : 0);
            return axes * local;
        }

        /// <summary>One step: velocities from forces and gravity, then the pose about the centre of mass.</summary>
        internal void Integrate(float dt)
        {
            if (isKinematic || !gameObject.activeInHierarchy) { force = torque = Vector3.zero; return; }
            Vector3 acceleration = force / Math.Max(mass, 1e-7f) + (useGravity ? Physics.gravity : Vector3.zero);
            linearVelocity = (linearVelocity + acceleration * dt) * Math.Max(0f, 1f - linearDamping * dt);
            Vector3 w = (angularVelocity + InverseInertia(torque) * dt) * Math.Max(0f, 1f - angularDamping * dt);
            if (w.magnitude > maxAngularVelocity) w = w.normalized * maxAngularVelocity;
            angularVelocity = w;
            force = torque = Vector3.zero;
            Vector3 com = worldCenterOfMass + linearVelocity * dt;
            Quaternion r = transform.rotation;
            float angle = w.magnitude * dt;
            if (angle > 0f) r = Quaternion.Normalize(Quaternion.AngleAxis(angle * Mathf.Rad2Deg, w) * r);
            transform.SetPositionAndRotation(com - r * centerOfMass, r);
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class PhysicsMaterial : Object { public float bounciness { get; set; } public float dynamicFriction { get; set; } = .6f; public float staticFriction { get; set; } = .6f; }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
    }

    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        public Vector3 center { get; set; }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
    }

    public class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Collider thisCollider { get; internal set; }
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
        public const int AllLayers = -1;

        internal static void ResetState()
        {
            gravity = new Vector3(0, -9.81f, 0);
            simulationMode = SimulationMode.FixedUpdate;
        }

        /// <summary>Steps the simulation by hand (simulationMode Script).</summary>
        public static void Simulate(float step) => Step(step);

        internal static void Step(float dt)
        {
            foreach (Rigidbody body in EngineLoop.AllComponents().OfType<Rigidbody>().ToList()) body.Integrate(dt);
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => 0;

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            return false;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new RaycastHit[1];
            bool hit = RaycastNonAlloc(origin, direction, hits, maxDistance, layerMask, queryTriggerInteraction) > 0;
            hitInfo = hits[0];
            return hit;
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
        public int heightmapResolution
        {
            get => resolution;
            set { resolution = Mathf.Clamp(value, 33, 4097); heights = new float[resolution, resolution]; }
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
        }
        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            var result = new float[height, width];
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) result[y, x] = heights[yBase + y, xBase + x];
            return result;
        }
        public void SetAlphamaps(int x, int y, float[,,] map) => alphamaps = map;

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
