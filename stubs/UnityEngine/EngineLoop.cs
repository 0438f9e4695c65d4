/*
 * Stand-in for the Unity engine (not the engine's code): the player loop. One call of Frame is one
 * frame with its delta; the start (stubs/Player) and the tests share it. It runs Start, FixedUpdate
 * with the physics step, Update, the async continuations posted to the main thread, coroutines,
 * LateUpdate, end-of-frame coroutines and deferred destroys, and sends the application messages.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static readonly List<Transform> roots = new List<Transform>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        static readonly MainThreadContext context = new MainThreadContext();
        static readonly Stopwatch clock = new Stopwatch();

        /// <summary>Every line the engine and the code logged, in order.</summary>
        public static readonly List<string> Log = new List<string>();
        /// <summary>Exceptions thrown by the project's callbacks; the loop logs them and goes on, as the engine does.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();
        /// <summary>Raised for every logged line (the Player prints them).</summary>
        public static event Action<string> Logged;
        /// <summary>Set by Application.Quit.</summary>
        public static bool QuitRequested { get; internal set; }
        /// <summary>True when Time follows a real clock (the Player); false in tests, where it follows the deltas.</summary>
        public static bool RealClock { get; private set; }
        /// <summary>Runs at the start of each frame, before any script (input devices update here).</summary>
        internal static event Action FrameStarting;
        internal static event Action FrameEnded;

        /// <summary>Resets the engine to a fresh player: no objects, the given folders, new time and settings.</summary>
        public static void Boot(string persistentDataPath, string streamingAssetsPath, string dataPath, bool batchMode, bool realClock)
        {
            Clear();
            Log.Clear(); Errors.Clear();
            QuitRequested = false;
            RealClock = realClock;
            Application.persistentDataPath = persistentDataPath;
            Application.streamingAssetsPath = streamingAssetsPath;
            Application.dataPath = dataPath;
            Application.isBatchMode = batchMode;
            Application.runInBackground = false;
            Application.OpenedUrls.Clear();
            Directory.CreateDirectory(persistentDataPath);
            Time.Reset();
            clock.Restart();
            PlayerPrefs.Load();
            Physics.ResetState();
            Screen.ResetState();
            GUIUtility.systemCopyBuffer = "";
            UnityEngine.InputSystem.InputSystem.ResetState();
            UnityEngine.EventSystems.EventSystem.current = null;
            SynchronizationContext.SetSynchronizationContext(context);
        }

        /// <summary>Destroys every object at once, with OnDisable and OnDestroy.</summary>
        public static void Clear()
        {
            foreach (Transform root in roots.ToList()) DestroyNow(root.gameObject);
            roots.Clear(); behaviours.Clear(); coroutines.Clear(); destroyQueue.Clear();
            while (context.TryTake(out _)) { }
        }

        internal static double RealTime => RealClock ? clock.Elapsed.TotalSeconds : Time.summedRealtime;

        /// <summary>One frame of the player loop with the time it took.</summary>
        public static void Frame(float unscaledDelta)
        {
            SynchronizationContext.SetSynchronizationContext(context);
            // Objects destroyed between frames (by the host) go before this frame begins.
            FlushDestroys();
            Time.BeginFrame(unscaledDelta);
            FrameStarting?.Invoke();
            StartPending();
            // As in the engine, the fixed steps of this frame's scaled time come before Update, so
            // objects destroyed during the last frame are gone before the physics sees them.
            while (Time.fixedTimeDouble + Time.fixedDeltaTime <= Time.timeDouble + 1e-9)
            {
                Time.fixedTimeDouble += Time.fixedDeltaTime;
                Time.inFixedStep = true;
                try
                {
                    foreach (MonoBehaviour b in Live()) Send(b, "FixedUpdate");
                    if (Physics.simulationMode == SimulationMode.FixedUpdate) Physics.Step(Time.fixedDeltaTime);
                }
                finally { Time.inFixedStep = false; }
            }
            foreach (MonoBehaviour b in Live()) Send(b, "Update");
            RunPosted();
            RunCoroutines(false);
            foreach (MonoBehaviour b in Live()) Send(b, "LateUpdate");
            RunPosted();
            RunCoroutines(true);
            FlushDestroys();
            FrameEnded?.Invoke();
        }

        /// <summary>Runs frames of the given delta for the given (unscaled) time.</summary>
        public static void Run(float seconds, float delta = 1f / 60f)
        {
            for (float t = 0; t < seconds - 1e-6f; t += delta) Frame(delta);
        }

        /// <summary>Sends OnApplicationQuit, saves the settings and destroys everything, as closing the player does.</summary>
        public static void Quit()
        {
            SynchronizationContext.SetSynchronizationContext(context);
            foreach (MonoBehaviour b in behaviours.ToList()) if (!b.destroyed) Send(b, "OnApplicationQuit");
            PlayerPrefs.Save();
            Clear();
        }

        /// <summary>Sends OnApplicationFocus to every script, as the window gaining or losing focus does.</summary>
        public static void Focus(bool focused)
        {
            foreach (MonoBehaviour b in Live()) Send(b, "OnApplicationFocus", focused);
        }

        /// <summary>Runs the async continuations posted to the main thread.</summary>
        public static void RunPosted()
        {
            while (context.TryTake(out var work))
            {
                try { work.callback(work.state); }
                catch (Exception error) { Report(error); }
            }
        }

        internal static void Report(Exception error)
        {
            if (error is TargetInvocationException { InnerException: not null } wrapped) error = wrapped.InnerException;
            Errors.Add(error);
            Debug.LogException(error);
        }

        internal static void Write(string line)
        {
            Log.Add(line);
            Logged?.Invoke(line);
        }

        // ---- objects ----
        internal static void Register(GameObject go) => roots.Add(go.transform);
        internal static void AddRoot(Transform t) { if (!roots.Contains(t)) roots.Add(t); }
        internal static void RemoveRoot(Transform t) => roots.Remove(t);
        internal static void ReplaceRoot(Transform old, Transform now)
        {
            int i = roots.IndexOf(old);
            if (i >= 0) roots[i] = now; else roots.Add(now);
        }
        /// <summary>Root transforms in creation order (the hierarchy's top level).</summary>
        public static IReadOnlyList<Transform> Roots => roots.Where(r => !r.destroyed).ToList();
        internal static IEnumerable<GameObject> AllObjects() =>
            roots.ToList().SelectMany(r => r.SelfAndDescendants()).Select(t => t.gameObject).Where(g => !g.destroyed);
        internal static IEnumerable<Component> AllComponents() =>
            AllObjects().SelectMany(g => g.components.ToList()).Where(c => !c.destroyed);

        internal static void Added(MonoBehaviour b)
        {
            b.order = b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            int index = behaviours.FindIndex(x => x.order > b.order);
            if (index < 0) behaviours.Add(b); else behaviours.Insert(index, b);
            if (b.gameObject.activeInHierarchy) Wake(b);
        }

        static void Wake(MonoBehaviour b)
        {
            if (!b.awoken)
            {
                b.awoken = true;
                Send(b, "Awake");
                if (b.destroyed) return;
            }
            if (b.isActiveAndEnabled && !b.enabledCalled)
            {
                b.enabledCalled = true;
                Send(b, "OnEnable");
            }
        }

        internal static HashSet<MonoBehaviour> LiveBehaviours(Transform t) =>
            new HashSet<MonoBehaviour>(t.SelfAndDescendants().SelectMany(x => x.gameObject.components.OfType<MonoBehaviour>()).Where(b => b.isActiveAndEnabled));

        internal static void ActivationChanged(HashSet<MonoBehaviour> before, HashSet<MonoBehaviour> after)
        {
            foreach (MonoBehaviour b in before) if (!after.Contains(b) && b.enabledCalled) { b.enabledCalled = false; Send(b, "OnDisable"); }
            foreach (MonoBehaviour b in after) if (!before.Contains(b)) Wake(b);
            foreach (Transform t in after.Select(b => b.transform).Distinct().ToList())
                foreach (MonoBehaviour b in t.gameObject.components.OfType<MonoBehaviour>()) if (!b.awoken && b.gameObject.activeInHierarchy) Wake(b);
        }

        internal static void EnabledChanged(MonoBehaviour b, bool wasLive)
        {
            if (b.isActiveAndEnabled && !wasLive) Wake(b);
            else if (!b.isActiveAndEnabled && wasLive && b.enabledCalled) { b.enabledCalled = false; Send(b, "OnDisable"); }
        }

        static List<MonoBehaviour> Live() => behaviours.Where(b => b.isActiveAndEnabled).ToList();

        static void StartPending()
        {
            for (int pass = 0; pass < 8; pass++)
            {
                var pending = behaviours.Where(b => !b.started && b.isActiveAndEnabled).ToList();
                if (pending.Count == 0) return;
                foreach (MonoBehaviour b in pending)
                {
                    if (b.started || !b.isActiveAndEnabled) continue;
                    b.started = true;
                    Send(b, "Start");
                }
            }
        }

        internal static void QueueDestroy(Object obj)
        {
            if (obj is null || obj.destroyed || obj.destroyQueued) return;
            obj.destroyQueued = true;
            destroyQueue.Add(obj);
        }

        static void FlushDestroys()
        {
            while (destroyQueue.Count > 0)
            {
                var batch = destroyQueue.ToList();
                destroyQueue.Clear();
                foreach (Object obj in batch) DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    foreach (Transform t in go.transform.SelfAndDescendants().Reverse().ToList()) DestroyComponents(t.gameObject);
                    Transform own = go.transform;
                    if (own.parentNode != null) own.parentNode.children.Remove(own); else roots.Remove(own);
                    foreach (Transform t in own.SelfAndDescendants().ToList()) { t.gameObject.destroyed = true; t.destroyed = true; }
                    break;
                case Transform:
                    throw new InvalidOperationException("Destroying the transform component is not allowed.");
                case Component component:
                    DestroyComponent(component);
                    component.gameObject.components.Remove(component);
                    break;
                default:
                    obj.destroyed = true;
                    obj.OnDestroyed();
                    break;
            }
        }

        static void DestroyComponents(GameObject go)
        {
            foreach (Component c in go.components.Skip(1).Reverse().ToList()) DestroyComponent(c);
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour b)
            {
                if (b.enabledCalled) { b.enabledCalled = false; Send(b, "OnDisable"); }
                if (b.awoken) Send(b, "OnDestroy");
                behaviours.Remove(b);
                coroutines.RemoveAll(x => x.owner == b);
            }
            c.destroyed = true;
            c.OnDestroyed();
        }

        // ---- messages ----
        static MethodInfo Message(Type type, string name)
        {
            if (!messages.TryGetValue(type, out var table)) messages[type] = table = new Dictionary<string, MethodInfo>();
            if (!table.TryGetValue(name, out MethodInfo method))
            {
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && !m.IsAbstract);
                table[name] = method;
            }
            return method;
        }

        internal static void Send(MonoBehaviour b, string name, params object[] arguments)
        {
            MethodInfo method = Message(b.GetType(), name);
            if (method == null) return;
            try
            {
                var parameters = method.GetParameters();
                object result = method.Invoke(b, parameters.Length == 0 ? null : arguments);
                // Only an enumerator returned by Start is run as a coroutine here. Unity also runs
                // some other messages as coroutines when they return one, such as the collision
                // messages, while this stub drops any enumerator those return.
                if (result is IEnumerator routine && (name == "Start")) b.StartCoroutine(routine);
            }
            catch (Exception error) { Report(error); }
        }

        /// <summary>Sends a message with an argument to every live script on the object.</summary>
        internal static void SendToObject(GameObject go, string name, object argument)
        {
            if (!go) return;
            foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>().ToList())
                if (b.isActiveAndEnabled) Send(b, name, argument);
        }

        // ---- coroutines ----
        internal static void StartCoroutine(Coroutine c)
        {
            coroutines.Add(c);
            Advance(c);
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine c in coroutines.ToList())
            {
                if (c.done || c.endOfFrame != endOfFrame) continue;
                if (!endOfFrame && c.stepsThisFrame == Time.frameCount) continue;
                if (!c.owner || !c.owner.gameObject.activeInHierarchy) { c.done = true; continue; }
                if (c.waitFor != null && !c.waitFor.done) continue;
                if (c.waitOperation != null && !c.waitOperation.isDone) continue;
                if (RealTime < c.waitUntil) continue;
                c.waitFor = null; c.waitOperation = null; c.endOfFrame = false;
                Advance(c);
            }
            coroutines.RemoveAll(x => x.done);
        }

        static void Advance(Coroutine c)
        {
            c.stepsThisFrame = Time.frameCount;
            while (true)
            {
                if (c.stack.Count == 0) { c.done = true; return; }
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception error) { Report(error); c.done = true; return; }
                if (!more) { c.stack.Pop(); continue; }
                switch (top.Current)
                {
                    case null: return;
                    case IEnumerator inner: c.stack.Push(inner); continue;
                    case WaitForEndOfFrame: c.endOfFrame = true; return;
                    // The end time is fixed at the moment of the yield: it is the unscaled real
                    // time plus the seconds divided by the time scale. For example, 2 seconds at a
                    // scale of 0.5 gives 4 real seconds. Unity's WaitForSeconds counts scaled time
                    // instead, so a later change of timeScale changes the wait there but not here.
                    // A scale of 0 gives a very long finite wait here, where Unity waits until
                    // time runs again.
                    case WaitForSeconds wait: c.waitUntil = RealTime + wait.seconds / Math.Max(Time.timeScale, 1e-6f); return;
                    case Coroutine other: c.waitFor = other; return;
                    case AsyncOperation operation: c.waitOperation = operation; return;
                    // Any other yielded value resumes on the next frame's coroutine pass. In
                    // Unity, WaitForFixedUpdate resumes after the next physics step instead.
                    default: return;
                }
            }
        }

        /// <summary>Posted work of async code, run on the main thread inside the loop.</summary>
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Current == this) { d(state); return; }
                using var done = new ManualResetEventSlim();
                queue.Enqueue((s => { try { d(s); } finally { done.Set(); } }, state));
                done.Wait();
            }
            public override SynchronizationContext CreateCopy() => this;
            public bool TryTake(out (SendOrPostCallback callback, object state) work) => queue.TryDequeue(out work);
        }
    }
}
