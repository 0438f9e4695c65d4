/*
 * Stand-in for the Unity engine (not the engine's code): objects, game objects, components,
 * transforms and behaviours, with the engine's lifecycle (Awake and OnEnable inside AddComponent,
 * Start before the first Update, deferred Destroy with OnDestroy, destroyed objects equal to null).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string objectName = "";
        internal bool destroyed;
        internal bool destroyQueued;
        public virtual string name { get => objectName; set => objectName = value ?? ""; }

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        public static void Destroy(Object obj) => EngineLoop.QueueDestroy(obj);
        /// <summary>
        /// The delay is ignored here, so the object is queued for destruction at once, unlike
        /// Unity, which destroys it only after the given number of seconds.
        /// </summary>
        public static void Destroy(Object obj, float delay) => EngineLoop.QueueDestroy(obj);

        /// <summary>Copies an asset (meshes and materials are what the code copies).</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            // Only meshes and materials can be copied in this stub, and any other object throws
            // NotSupportedException, unlike Unity, which also clones game objects and components
            // with their hierarchy.
            if (original is Mesh mesh) return (T)(Object)mesh.Copy();
            if (original is Material material) return (T)(Object)new Material(material);
            throw new NotSupportedException("Instantiate of " + typeof(T).Name);
        }

        public static T FindObjectOfType<T>() where T : Object =>
            EngineLoop.AllComponents().OfType<T>().FirstOrDefault();
        /// <summary>Called when the object is really destroyed.</summary>
        internal virtual void OnDestroyed() { }
    }


    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        public Transform transform { get; internal set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;
        public override string name { get => base.name; set => base.name = value; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            EngineLoop.Register(this);
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes<RequireComponent>(true))
                foreach (Type needed in new[] { require.m_Type0, require.m_Type1 })
                    if (needed != null && GetComponent(needed) == null) AddComponent(needed);
            if (typeof(RectTransform).IsAssignableFrom(type))
            {
                if (transform is RectTransform existing) return existing;
                var rect = new RectTransform();
                rect.CopyFrom(transform);
                components[0] = rect;
                transform = rect;
                return rect;
            }
            if (type == typeof(Transform)) return transform;
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            component.OnAdded();
            if (component is MonoBehaviour behaviour) EngineLoop.Added(behaviour);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }

        public void SetActive(bool value)
        {
            if (active == value) return;
            var before = EngineLoop.LiveBehaviours(transform);
            active = value;
            EngineLoop.ActivationChanged(before, EngineLoop.LiveBehaviours(transform));
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane: case PrimitiveType.Quad: go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh; break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        /// <summary>
        /// Only an exact name match counts here, so a path such as "Parent/Child" finds nothing,
        /// unlike Unity, which also accepts paths of names separated by slashes.
        /// </summary>
        public static GameObject Find(string name) =>
            EngineLoop.AllObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        GameObject owner;
        public GameObject gameObject { get => owner; internal set => owner = value; }
        public Transform transform => owner.transform;
        public string tag { get => owner.tag; set => owner.tag = value; }
        public override string name { get => owner.name; set => owner.name = value; }
        /// <summary>Runs right after the component joins its object.</summary>
        internal virtual void OnAdded() { }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                bool wasLive = isActiveAndEnabled;
                isEnabled = value;
                if (this is MonoBehaviour behaviour && !destroyed) EngineLoop.EnabledChanged(behaviour, wasLive);
            }
        }
        public bool isActiveAndEnabled => isEnabled && !destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, enabledCalled;
        internal int order;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            EngineLoop.StartCoroutine(coroutine);
            return coroutine;
        }
        /// <summary>
        /// The method runs at once and in the same call, and the delay is ignored, unlike Unity,
        /// which schedules the call after the given number of seconds; a name that matches no
        /// method does nothing here.
        /// </summary>
        public void Invoke(string method, float delay) => GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    /// <summary>Local and world position, rotation and scale with a parent and ordered children.</summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform parentNode;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPositionValue;
        Quaternion localRotationValue = Quaternion.identity;
        Vector3 localScaleValue = Vector3.one;

        internal void CopyFrom(Transform other)
        {
            localPositionValue = other.localPositionValue;
            localRotationValue = other.localRotationValue;
            localScaleValue = other.localScaleValue;
            gameObject = other.gameObject;
            parentNode = other.parentNode;
            if (parentNode != null) parentNode.children[parentNode.children.IndexOf(other)] = this;
            else EngineLoop.ReplaceRoot(other, this);
            foreach (Transform child in other.children) { children.Add(child); child.parentNode = this; }
            other.children.Clear();
        }

        public Vector3 localPosition { get => localPositionValue; set { localPositionValue = value; Moved(); } }
        public Quaternion localRotation { get => localRotationValue; set { localRotationValue = Quaternion.Normalize(value); Moved(); } }
        public Vector3 localScale { get => localScaleValue; set { localScaleValue = value; Moved(); } }

        /// <summary>Lets a rigid body follow a moved transform.</summary>
        internal virtual void Moved() { }

        public Transform parent
        {
            get => parentNode == null || parentNode.destroyed ? null : parentNode;
            set => SetParent(value, true);
        }

        public Transform root { get { Transform t = this; while (t.parentNode != null) t = t.parentNode; return t; } }

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position; Quaternion r = rotation; Vector3 s = lossyScale;
            var before = gameObject != null ? EngineLoop.LiveBehaviours(this) : null;
            if (parentNode != null) parentNode.children.Remove(this); else EngineLoop.RemoveRoot(this);
            parentNode = newParent;
            if (parentNode != null) parentNode.children.Add(this); else EngineLoop.AddRoot(this);
            if (worldPositionStays)
            {
                localRotationValue = parentNode == null ? r : Quaternion.Inverse(parentNode.rotation) * r;
                localPositionValue = parentNode == null ? p : parentNode.worldToLocalMatrix.MultiplyPoint3x4(p);
                Vector3 ps = parentNode == null ? Vector3.one : parentNode.lossyScale;
                localScaleValue = new Vector3(Div(s.x, ps.x), Div(s.y, ps.y), Div(s.z, ps.z));
            }
            Moved();
            if (before != null) EngineLoop.ActivationChanged(before, EngineLoop.LiveBehaviours(this));
        }
        static float Div(float a, float b) => Math.Abs(b) < 1e-12f ? a : a / b;

        public Vector3 position
        {
            get => parentNode == null ? localPositionValue : parentNode.localToWorldMatrix.MultiplyPoint3x4(localPositionValue);
            set => localPosition = parentNode == null ? value : parentNode.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parentNode == null ? localRotationValue : parentNode.rotation * localRotationValue;
            set => localRotation = parentNode == null ? value : Quaternion.Inverse(parentNode.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Vector3 lossyScale => parentNode == null ? localScaleValue : Vector3.Scale(parentNode.lossyScale, localScaleValue);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
                return parentNode == null ? local : parentNode.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Vector3 s = localScaleValue;
                Quaternion inverse = Quaternion.Inverse(localRotationValue);
                Matrix4x4 rotate = Matrix4x4.TRS(Vector3.zero, inverse, Vector3.one);
                Matrix4x4 scale = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(Inv(s.x), Inv(s.y), Inv(s.z)));
                Matrix4x4 translate = Matrix4x4.TRS(-localPositionValue, Quaternion.identity, Vector3.one);
                Matrix4x4 local = scale * rotate * translate;
                return parentNode == null ? local : local * parentNode.worldToLocalMatrix;
            }
        }
        static float Inv(float v) => Math.Abs(v) < 1e-12f ? 0f : 1f / v;

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        public void Rotate(float x, float y, float z, Space space = Space.Self)
        {
            Quaternion q = Quaternion.Euler(x, y, z);
            if (space == Space.Self) localRotation = localRotationValue * q;
            else rotation = q * rotation;
        }
        public void Rotate(Vector3 euler, Space space = Space.Self) => Rotate(euler.x, euler.y, euler.z, space);
        public void LookAt(Vector3 target) => LookAt(target, Vector3.up);
        public void LookAt(Vector3 target, Vector3 worldUp)
        {
            Vector3 d = target - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }
        public void LookAt(Transform target) => LookAt(target.position);

        public int childCount => children.Count(c => !c.destroyed);
        public Transform GetChild(int index) => children.Where(c => !c.destroyed).ElementAt(index);
        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentNode) if (ReferenceEquals(t, other)) return true;
            return false;
        }
        /// <summary>
        /// Only direct children are matched by exact name in this stub, unlike Unity, where a
        /// slash-separated path reaches deeper descendants.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => !c.destroyed && c.name == childName);
        public void SetAsLastSibling()
        {
            if (parentNode != null) { parentNode.children.Remove(this); parentNode.children.Add(this); }
            else { EngineLoop.RemoveRoot(this); EngineLoop.AddRoot(this); }
        }
        public IEnumerator GetEnumerator() => children.Where(c => !c.destroyed).ToList().GetEnumerator();

        internal IEnumerable<Transform> SelfAndDescendants() => SearchedChildren(true);
        /// <summary>This object, searched whatever its state, then its children depth first, leaving out inactive children and what is under them.</summary>
        IEnumerable<Transform> SearchedChildren(bool includeInactive)
        {
            yield return this;
            foreach (Transform child in children.ToList())
                if (includeInactive || child.gameObject.activeInHierarchy)
                    foreach (Transform t in child.SearchedChildren(includeInactive)) yield return t;
        }
        public new T GetComponentInChildren<T>(bool includeInactive = false)
        {
            foreach (Transform t in SearchedChildren(includeInactive))
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
        public new T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            SearchedChildren(includeInactive).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
    }

    public enum Space { World, Self }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        /// <summary>
        /// This stub takes at most two required types, unlike Unity's attribute, which also has a
        /// constructor for three.
        /// </summary>
        public RequireComponent(Type a, Type b) { m_Type0 = a; m_Type1 = b; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string text) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string text) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly double until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartupAsDouble + time; }
        public override bool keepWaiting => Time.realtimeSinceStartupAsDouble < until;
    }

    /// <summary>A running coroutine: a stack of enumerators, the innermost on top.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done, endOfFrame;
        internal double waitUntil = double.NegativeInfinity;
        internal int stepsThisFrame = -1;
        internal Coroutine waitFor;
        internal AsyncOperation waitOperation;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        /// <summary>
        /// Progress is only ever 0 or 1 here, unlike Unity, which can report values in between
        /// while an operation runs.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
    }
}
