// Stand-in for the engine's runtime: the frame loop, object lifecycle and scenes, driven by the host.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Engine
    {
        // Errors logged through Debug.LogError / LogException since the last Reset.
        public static readonly List<string> Errors = new List<string>();

        // Every Debug line: (level "Log" | "Warning" | "Error" | "Exception", message).
        public static event Action<string, string> Logged;

        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(MonoBehaviour owner, string method, float due, long seq)> invokes = new List<(MonoBehaviour, string, float, long)>();
        internal static readonly Dictionary<string, Object> resources = new Dictionary<string, Object>();
        private static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly List<Behaviour> heldBehaviours = new List<Behaviour>();
        private static readonly List<MethodInfo> afterSceneLoad = new List<MethodInfo>();
        private static readonly Dictionary<(Type, string, int), MethodInfo> methodCache = new Dictionary<(Type, string, int), MethodInfo>();
        private static MainThreadContext context = new MainThreadContext();
        private static long invokeSeq;
        private static bool pointerReleased;

        internal static bool building, makingAssets, pointerUp;
        internal static string pendingScene;
        internal static string activeScene = "";

        // ---- host-facing API ----

        // A call that the scene file gives a button's or toggle's event.
        public static void AddPersistentCall(Events.UnityEventBase unityEvent, Object target, string method, object argument = null)
        {
            unityEvent.persistentCalls.Add((target, method, argument));
        }

        // What an event calls: its listeners (no argument), then the scene file's calls.
        public static IEnumerable<(Object target, string method, object argument)> Calls(Events.UnityEventBase unityEvent)
        {
            return unityEvent.listeners.Select(d => (d.Target as Object, d.Method.Name, (object)null)).Concat(unityEvent.persistentCalls);
        }

        public static void Boot(params Assembly[] assemblies)
        {
            SynchronizationContext.SetSynchronizationContext(context);
            ResetTime();
            var methods = new List<(MethodInfo m, RuntimeInitializeLoadType when)>();
            foreach (var asm in assemblies)
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } a) methods.Add((m, a.loadType));
            }
            foreach (var (m, when) in methods)
            {
                // Every load type other than AfterSceneLoad runs here at once, in the order
                // reflection lists the methods, whereas Unity runs each load type at its own
                // startup stage in a set order.
                if (when == RuntimeInitializeLoadType.AfterSceneLoad) afterSceneLoad.Add(m);
                else Call(() => m.Invoke(null, null));
            }
        }

        // Destroys every object (OnDisable/OnDestroy run) and drops all pending work, for a fresh Boot.
        public static void Reset()
        {
            foreach (var go in roots.ToArray()) DestroyNow(go);
            roots.Clear();
            behaviours.Clear();
            coroutines.Clear();
            invokes.Clear();
            pendingDestroy.Clear();
            heldBehaviours.Clear();
            afterSceneLoad.Clear();
            pendingScene = null;
            activeScene = "";
            building = makingAssets = pointerUp = pointerReleased = false;
            context = new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(context);
            lock (Errors) Errors.Clear();
            ResetTime();
            // Reachability is set to local network on each Reset rather than read from the device,
            // as Unity does.
            Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        }

        public static void Quit()
        {
            // Only OnApplicationQuit runs. Unlike a quit in Unity, no OnDisable or OnDestroy
            // follows, and the objects stay alive.
            foreach (var b in behaviours.ToArray())
                if (Object.Alive(b) && b.awake) Callback(b, "OnApplicationQuit");
        }

        public static void RegisterScene(string name, Action build) => scenes[name] = build;

        public static void RegisterResource(string path, Object asset) => resources[path] = asset;

        // Objects created inside make are assets (prefabs): never woken, updated or found, and kept across loads.
        public static T Asset<T>(Func<T> make)
        {
            bool was = makingAssets;
            makingAssets = true;
            try { return make(); }
            finally { makingAssets = was; }
        }

        // Input.GetMouseButtonUp(0) is true during the next frame.
        public static void ReleasePointer() => pointerReleased = true;

        // Live scene objects (including DontDestroyOnLoad ones), depth-first in hierarchy order.
        public static IEnumerable<GameObject> AllObjects()
        {
            var stack = new Stack<Transform>();
            for (int i = roots.Count - 1; i >= 0; i--) stack.Push(roots[i].transform);
            while (stack.Count > 0)
            {
                var t = stack.Pop();
                if (t.gameObject.destroyed) continue;
                yield return t.gameObject;
                for (int i = t.children.Count - 1; i >= 0; i--) stack.Push(t.children[i]);
            }
        }

        public static void Step(float dt = 1f / 60f)
        {
            SynchronizationContext.SetSynchronizationContext(context);
            context.thread = Thread.CurrentThread;
            Time.frameCount++;
            // Time advances by the dt the host passes, not by the measured frame time as in Unity;
            // deltaTime and time still scale with timeScale.
            Time.unscaledDeltaTime = dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.unscaledTime += dt;
            Time.time += Time.deltaTime;
            pointerUp = pointerReleased;
            pointerReleased = false;

            context.RunPending();

            var snapshot = behaviours.ToArray();
            foreach (var b in snapshot)
            {
                if (!Object.Alive(b) || !b.live || b.started) continue;
                b.started = true;
                Callback(b, "Start");
            }
            foreach (var b in snapshot)
                if (Object.Alive(b) && b.live && b.started) Callback(b, "Update");

            foreach (var c in coroutines.ToArray())
                if (!c.done && c.ranFrame != Time.frameCount) c.Tick();
            coroutines.RemoveAll(c => c.done);

            var due = invokes.Where(i => i.due <= Time.time + 1e-5f).OrderBy(i => i.due).ThenBy(i => i.seq).ToList();
            invokes.RemoveAll(due.Contains);
            foreach (var (owner, method, _, _) in due)
            {
                var m = FindMethod(owner.GetType(), method, 0);
                if (!Object.Alive(owner)) continue;
                if (m == null) Debug.LogError($"Trying to Invoke method: {owner.GetType().Name}.{method} couldn't be called.");
                else Call(() => m.Invoke(owner, null));
            }

            EndOfFrame();
        }

        public static bool RunUntil(Func<bool> cond, float maxRealSeconds = 5f)
        {
            var watch = Stopwatch.StartNew();
            while (!cond())
            {
                if (watch.Elapsed.TotalSeconds > maxRealSeconds) return false;
                // Each pass moves game time on by 1/30 s while sleeping only about 5 ms, so game
                // time runs well ahead of real time, unlike Unity, where Time.time follows the
                // real frame times.
                Step(1f / 30f);
                Thread.Sleep(5);
            }
            return true;
        }

        // Loads a scene at once: destroys every object not kept, builds the scene, then wakes what was built.
        public static void LoadNow(string name)
        {
            if (!scenes.TryGetValue(name, out var build))
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been registered.");
                return;
            }
            foreach (var go in roots.ToArray())
                if (!go.dontDestroy) DestroyNow(go);
            activeScene = name;
            building = true;
            try { Call(build); }
            finally { building = false; }
            var held = heldBehaviours.ToArray();
            heldBehaviours.Clear();
            foreach (var b in held) b.held = false;
            foreach (var b in held) Sync(b);
            var after = afterSceneLoad.ToArray();
            afterSceneLoad.Clear();
            foreach (var m in after) Call(() => m.Invoke(null, null));
        }

        // ---- lifecycle plumbing used by the other stand-in files ----

        internal static void Write(string level, string message)
        {
            if (level == "Error" || level == "Exception")
                lock (Errors) Errors.Add(message);
            Logged?.Invoke(level, message);
        }

        internal static void Call(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static object Invoke(MethodInfo m, object target, object[] args)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        internal static MethodInfo FindMethod(Type type, string name, int parameterCount)
        {
            var key = (type, name, parameterCount);
            if (methodCache.TryGetValue(key, out var found)) return found;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour); t = t.BaseType)
                found = t.GetMethods(flags).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == parameterCount);
            return methodCache[key] = found;
        }

        // Runs a lifecycle method (private, found by name); an IEnumerator result runs as a coroutine.
        internal static void Callback(Behaviour b, string name)
        {
            var m = FindMethod(b.GetType(), name, 0);
            if (m == null) return;
            Call(() =>
            {
                if (Invoke(m, b, null) is IEnumerator routine && b is MonoBehaviour mb) mb.StartCoroutine(routine);
            });
        }

        internal static void Hold(Behaviour b)
        {
            b.held = true;
            heldBehaviours.Add(b);
        }

        // Brings one behaviour's callbacks in line with its state: Awake once active, OnEnable/OnDisable as it changes.
        internal static void Sync(Behaviour b)
        {
            if (!Object.Alive(b) || b.held || b.gameObject.isAsset) return;
            if (!b.gameObject.activeInHierarchy)
            {
                if (b.live)
                {
                    b.live = false;
                    Callback(b, "OnDisable");
                }
                return;
            }
            if (!b.awake)
            {
                b.awake = true;
                Callback(b, "Awake");
                if (!Object.Alive(b) || !b.gameObject.activeInHierarchy) return;
            }
            if (b.enabled && !b.live)
            {
                b.live = true;
                Callback(b, "OnEnable");
            }
            else if (!b.enabled && b.live)
            {
                b.live = false;
                Callback(b, "OnDisable");
            }
        }

        internal static void SyncTree(GameObject go)
        {
            foreach (var b in go.GetComponentsInChildren<Behaviour>(true)) Sync(b);
        }

        internal static void QueueDestroy(Object obj)
        {
            if (Object.Alive(obj) && !pendingDestroy.Contains(obj)) pendingDestroy.Add(obj);
        }

        internal static void QueueInvoke(MonoBehaviour owner, string method, float seconds)
            => invokes.Add((owner, method, Time.time + seconds, invokeSeq++));

        private static void EndOfFrame()
        {
            while (pendingDestroy.Count > 0)
            {
                var batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
            behaviours.RemoveAll(b => b.destroyed);
            if (pendingScene != null)
            {
                var name = pendingScene;
                pendingScene = null;
                LoadNow(name);
            }
        }

        /// <summary>
        /// A Transform passed here is left in place without any message, whereas Unity logs an
        /// error when asked to destroy one.
        /// </summary>
        private static void DestroyNow(Object obj)
        {
            if (!Object.Alive(obj)) return;
            if (obj is GameObject go)
            {
                var all = go.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToList();
                var behs = all.SelectMany(g => g.components.OfType<Behaviour>()).ToList();
                foreach (var b in behs)
                {
                    if (!b.live) continue;
                    b.live = false;
                    Callback(b, "OnDisable");
                }
                foreach (var b in behs)
                    if (b.awake) Callback(b, "OnDestroy");
                var parent = go.transform.parentValue;
                if (parent != null) parent.children.Remove(go.transform);
                else roots.Remove(go);
                foreach (var g in all)
                {
                    g.destroyed = true;
                    foreach (var c in g.components) c.destroyed = true;
                }
            }
            else if (obj is Component c && !(c is Transform))
            {
                if (c is Behaviour b)
                {
                    if (b.live)
                    {
                        b.live = false;
                        Callback(b, "OnDisable");
                    }
                    if (b.awake) Callback(b, "OnDestroy");
                }
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else if (!(obj is Component))
            {
                obj.destroyed = true;
            }
        }

        private static void ResetTime()
        {
            Time.timeScale = 1f;
            Time.time = Time.unscaledTime = Time.deltaTime = Time.unscaledDeltaTime = 0f;
        }

        // Work posted here (async continuations) runs inside Step, on the frame loop's thread.
        private sealed class MainThreadContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback callback, object state, ManualResetEventSlim done)> queue
                = new ConcurrentQueue<(SendOrPostCallback, object, ManualResetEventSlim)>();
            internal Thread thread;

            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state, null));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == thread)
                {
                    d(state);
                    return;
                }
                using var done = new ManualResetEventSlim();
                queue.Enqueue((d, state, done));
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;

            internal void RunPending()
            {
                for (int n = queue.Count; n > 0 && queue.TryDequeue(out var work); n--)
                {
                    try { Call(() => work.callback(work.state)); }
                    finally { work.done?.Set(); }
                }
            }
        }
    }
}
