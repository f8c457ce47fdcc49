// Stand-in for the engine API (core types) that the game's scripts call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !Alive(a), bNull = !Alive(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => $"{name} ({GetType().Name})";

        internal Object ShallowCopy() => (Object)MemberwiseClone();

        public static void Destroy(Object obj) => Engine.QueueDestroy(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (Alive(go)) go.transform.root.gameObject.dontDestroy = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Cloner.Clone(original, parent, worldPositionStays);

        /// <summary>
        /// Only components on active objects are searched, so a type that is not a component, such
        /// as GameObject, finds nothing here; Unity also finds objects that are not components.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object
            => Engine.AllObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;
        internal bool isAsset, dontDestroy;
        private string tagValue = "Untagged";

        public Transform transform { get; internal set; }
        public GameObject gameObject => this;
        /// <summary>
        /// Any tag string is accepted, and null becomes Untagged; Unity throws for a tag that is
        /// not defined in the project.
        /// </summary>
        public string tag { get => tagValue; set => tagValue = value ?? "Untagged"; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
            : this(name, components != null && components.Contains(typeof(RectTransform)))
        {
            isAsset = Engine.makingAssets;
            if (!isAsset) Engine.roots.Add(this);
            foreach (var t in components ?? Type.EmptyTypes)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        // Bare object, placed nowhere (used by Instantiate).
        internal GameObject(string name, bool rect)
        {
            this.name = name;
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            components.Add(transform);
        }

        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parentValue)
                    if (!t.gameObject.activeSelfValue) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            activeSelfValue = value;
            Engine.SyncTree(this);
        }

        public bool CompareTag(string t) => tagValue == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return type.IsInstanceOfType(transform) ? transform : null;
            // Attributes such as RequireComponent and DisallowMultipleComponent are not read, so
            // no required component is added and duplicates are allowed; Unity honours both.
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is Behaviour b && !isAsset)
            {
                Engine.behaviours.Add(b);
                if (Engine.building) Engine.Hold(b);
                else Engine.Sync(b);
            }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found, true);
            return found.ToArray();
        }

        // The object asked is searched even while hidden; below it, hidden children are skipped
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found, bool isRoot = false)
        {
            if (!includeInactive && !isRoot && !go.activeSelf) return;
            found.AddRange(go.components.OfType<T>());
            foreach (var child in go.transform.children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parentValue)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>
        /// Only an exact name matches; Unity also accepts a path of names separated by slashes.
        /// </summary>
        public static GameObject Find(string name)
            => Engine.AllObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        public static GameObject[] FindGameObjectsWithTag(string tag)
            => Engine.AllObjects().Where(g => g.tagValue == tag && g.activeInHierarchy).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        // No rotation or scale math: world position is the sum of local positions.
        public Vector3 position
        {
            get => parentValue == null ? localPosition : parentValue.position + localPosition;
            set => localPosition = parentValue == null ? value : value - parentValue.position;
        }

        /// <summary>
        /// World rotation ignores every parent, unlike Unity, which combines the parents'
        /// rotations.
        /// </summary>
        public Quaternion rotation { get => localRotation; set => localRotation = value; }

        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public Transform root => parentValue == null ? this : parentValue.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parentValue == null ? Engine.roots.IndexOf(gameObject) : parentValue.children.IndexOf(this);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetSiblingIndex(int index)
        {
            // A root object keeps its place here; Unity reorders the scene's root objects.
            if (parentValue == null) return;
            var list = parentValue.children;
            list.Remove(this);
            list.Insert(Math.Clamp(index, 0, list.Count), this);
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentValue)
                if (ReferenceEquals(t, p)) return true;
            return false;
        }

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (!Alive(p)) p = null;
            if (ReferenceEquals(p, parentValue) || (p != null && p.IsChildOf(this))) return;
            Vector3 world = position;
            bool wasActive = gameObject.activeInHierarchy;
            bool kept = root.gameObject.dontDestroy;
            if (parentValue != null) parentValue.children.Remove(this);
            else Engine.roots.Remove(gameObject);
            parentValue = p;
            if (p != null)
            {
                p.children.Add(this);
                gameObject.dontDestroy = false;
            }
            else
            {
                if (!gameObject.isAsset) Engine.roots.Add(gameObject);
                gameObject.dontDestroy = kept;
            }
            // Only the position is preserved; Unity also keeps world rotation and scale when
            // worldPositionStays is true.
            if (worldPositionStays) position = world;
            if (wasActive != gameObject.activeInHierarchy) Engine.SyncTree(gameObject);
        }
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// Read and written as the local position's x and y, whatever the anchors and pivot; in
        /// Unity it is measured from the anchor reference point, so the two agree only in some
        /// layouts.
        /// </summary>
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledValue = true;
        internal bool awake, started, live, held;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                Engine.Sync(this);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            // Starting on an inactive object is allowed here; Unity refuses and logs an error.
            var c = new Coroutine(this, routine);
            Engine.coroutines.Add(c);
            c.Advance();
            return c;
        }

        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);

        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = Engine.FindMethod(GetType(), methodName, value == null ? 0 : 1);
            if (m == null) throw new MissingMethodException(GetType().Name, methodName);
            var routine = (IEnumerator)Engine.Invoke(m, this, value == null ? null : new[] { value });
            var c = StartCoroutine(routine);
            c.methodName = methodName;
            return c;
        }

        public void StopCoroutine(string methodName)
        {
            foreach (var c in Engine.coroutines)
                if (ReferenceEquals(c.owner, this) && c.methodName == methodName) c.done = true;
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var c in Engine.coroutines)
                if (ReferenceEquals(c.owner, this) && ReferenceEquals(c.root, routine)) c.done = true;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.done = true;
        }

        public void StopAllCoroutines()
        {
            foreach (var c in Engine.coroutines)
                if (ReferenceEquals(c.owner, this)) c.done = true;
        }

        public void Invoke(string methodName, float time) => Engine.QueueInvoke(this, methodName, time);
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitUntil : YieldInstruction
    {
        internal readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal int ranFrame;
        internal string methodName;
        internal object wait;
        internal float waitLeft;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            root = routine;
            stack.Push(routine);
        }

        // Called once a frame: resumes the body when what it waits for is over.
        internal void Tick()
        {
            if (done) return;
            // Only destroying the owner stops the coroutine here; in Unity deactivating the
            // owner's GameObject also stops it.
            if (!Object.Alive(owner)) { done = true; return; }
            try
            {
                switch (wait)
                {
                    case WaitForSeconds _:
                        waitLeft -= Time.deltaTime;
                        if (waitLeft > 1e-5f) return;
                        break;
                    case WaitUntil u:
                        if (!u.predicate()) return;
                        break;
                    case Coroutine c:
                        if (!c.done) return;
                        break;
                }
            }
            catch (Exception e)
            {
                done = true;
                Debug.LogException(e);
                return;
            }
            Advance();
        }

        // Runs the body up to its next yield (nested enumerators run inside this one).
        internal void Advance()
        {
            ranFrame = Time.frameCount;
            while (!done)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    done = true;
                    Debug.LogException(e);
                    return;
                }
                if (done) return;
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) Finish();
                    continue;
                }
                if (top.Current is IEnumerator inner)
                {
                    stack.Push(inner);
                    continue;
                }
                wait = top.Current;
                if (wait is WaitForSeconds s) waitLeft = s.seconds;
                return;
            }
        }

        // A coroutine waiting on this one resumes in the same frame.
        private void Finish()
        {
            done = true;
            foreach (var c in Engine.coroutines.ToArray())
            {
                if (c.done || !ReferenceEquals(c.wait, this)) continue;
                c.wait = null;
                c.Advance();
            }
        }
    }

    // Copies a GameObject hierarchy for Instantiate.
    internal static class Cloner
    {
        private static readonly HashSet<Type> baseTypes = new HashSet<Type>
        {
            typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(RectTransform)
        };

        public static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                // Objects outside a hierarchy, such as materials or scriptable objects, get a
                // memberwise copy, so lists, arrays and other references they hold are shared with
                // the original; Unity copies serialized lists and arrays.
                var copy = original.ShallowCopy();
                copy.destroyed = false;
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component from, Component to)>();
            GameObject root = CopyTree(src, map, pairs);
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            root.name = src.name + "(Clone)";

            bool asset = Engine.makingAssets || (Object.Alive(parent) && parent.gameObject.isAsset);
            var all = new List<GameObject>();
            Walk(root, all);
            foreach (var g in all) g.isAsset = asset;
            if (Object.Alive(parent))
            {
                root.transform.parentValue = parent;
                parent.children.Add(root.transform);
                root.transform.localPosition = worldPositionStays ? src.transform.position - parent.position : src.transform.localPosition;
            }
            else
            {
                if (!asset) Engine.roots.Add(root);
                root.transform.localPosition = src.transform.position;
            }

            if (!asset)
            {
                var behaviours = all.SelectMany(g => g.components.OfType<Behaviour>()).ToList();
                Engine.behaviours.AddRange(behaviours);
                foreach (var b in behaviours)
                {
                    if (Engine.building) Engine.Hold(b);
                    else Engine.Sync(b);
                }
            }
            return (Object)map[original];
        }

        private static void Walk(GameObject g, List<GameObject> all)
        {
            all.Add(g);
            foreach (var child in g.transform.children) Walk(child.gameObject, all);
        }

        private static GameObject CopyTree(GameObject s, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var g = new GameObject(s.name, s.transform is RectTransform)
            {
                activeSelfValue = s.activeSelfValue,
                tag = s.tag,
            };
            map[s] = g;
            map[s.transform] = g.transform;
            g.transform.localPosition = s.transform.localPosition;
            g.transform.localRotation = s.transform.localRotation;
            g.transform.localScale = s.transform.localScale;
            foreach (var c in s.components)
            {
                if (c is Transform) continue;
                var d = (Component)Activator.CreateInstance(c.GetType(), true);
                d.gameObject = g;
                if (c is Behaviour cb) ((Behaviour)d).enabledValue = cb.enabledValue;
                g.components.Add(d);
                map[c] = d;
                pairs.Add((c, d));
            }
            foreach (var child in s.transform.children)
            {
                var cg = CopyTree(child.gameObject, map, pairs);
                cg.transform.parentValue = g.transform;
                g.transform.children.Add(cg.transform);
            }
            return g;
        }

        private static void CopyFields(Component from, Component to, Dictionary<object, object> map)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            // Every instance field is copied, private or public, marked or not; Unity copies only
            // the fields it serializes, so in a Unity clone private unmarked fields start at their
            // defaults.
            for (Type t = from.GetType(); t != null && !baseTypes.Contains(t); t = t.BaseType)
                foreach (var f in t.GetFields(flags))
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        private static object CopyValue(object v, Dictionary<object, object> map)
        {
            switch (v)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case Array a when a.Rank == 1:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
                    return arr;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var list = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var item in l) list.Add(CopyValue(item, map));
                    return list;
                case Events.UnityEventBase e:
                    return e.CopyFor(target => target != null && map.TryGetValue(target, out var m) ? m : target);
                // Any other reference, such as an instance of a plain serializable class, is
                // shared with the original rather than copied; Unity gives the clone its own copy
                // of serializable class fields.
                default:
                    return v;
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static class Debug
    {
        public static void Log(object message) => Engine.Write("Log", Text(message));
        public static void LogWarning(object message) => Engine.Write("Warning", Text(message));
        public static void LogError(object message) => Engine.Write("Error", Text(message));

        public static void LogException(Exception exception)
        {
            while (exception is TargetInvocationException { InnerException: not null } tie) exception = tie.InnerException;
            Engine.Write("Exception", exception?.ToString() ?? "Null");
        }

        private static string Text(object message) => message?.ToString() ?? "Null";
    }

    public static class Mathf
    {
        public static float Round(float f) => MathF.Round(f, MidpointRounding.ToEven);
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int i) => Math.Abs(i);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static bool operator ==(Vector2 a, Vector2 b) { var d = a - b; return d.x * d.x + d.y * d.y < 1e-10f; }
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override bool Equals(object o) => o is Vector2 v && x == v.x && y == v.y;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) : this(x, y, 0) { }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) { var d = a - b; return d.x * d.x + d.y * d.y + d.z * d.z < 1e-10f; }
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && x == v.x && y == v.y && z == v.z;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    // Only stores Euler angles; no rotation math is needed.
    public struct Quaternion
    {
        private Vector3 euler;

        public static Quaternion identity => new Quaternion();
        public Vector3 eulerAngles { get => euler; set => euler = value; }
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { euler = new Vector3(x, y, z) };
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
        public override string ToString() => "Euler" + euler;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color red => new Color(1, 0, 0);
        public static Color green => new Color(0, 1, 0);
        public static Color white => new Color(1, 1, 1);
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object o) => o is Color c && this == c;
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);

        public override string ToString()
        {
            // Three colours print as their names; Unity always prints the RGBA form.
            if (this == red) return "red";
            if (this == green) return "green";
            if (this == white) return "white";
            return $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
        }
    }

    public class Texture : Object { }
    public class Sprite : Object { }

    public class TextAsset : Object
    {
        public TextAsset() : this("") { }
        public TextAsset(string text) => this.text = text;
        public string text { get; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public Material() { }

        public Material(Material source)
        {
            name = source.name;
            color = source.color;
            foreach (var kv in source.floats) floats[kv.Key] = kv.Value;
        }

        public Color color { get; set; } = Color.white;
        public void SetFloat(string property, float value) => floats[property] = value;
        public float GetFloat(string property) => floats.TryGetValue(property, out var v) ? v : 0f;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs; Unity also calls Awake and OnEnable on the new instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material material { get; set; }
        /// <summary>
        /// Both properties share one reference; in Unity reading material gives the renderer its
        /// own copy of the shared material.
        /// </summary>
        public Material sharedMaterial { get => material; set => material = value; }
    }

    public class MeshRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider { }

    public class Collider2D : Behaviour { }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
    }

    // Animations end at once: Play only records the clip.
    public class Animation : Behaviour
    {
        public readonly List<string> played = new List<string>();
        public bool isPlaying => false;
        public bool Play(string animation) { played.Add(animation); return true; }
    }

    public struct AnimatorStateInfo
    {
        public AnimatorStateInfo(float normalizedTime) => this.normalizedTime = normalizedTime;
        public float normalizedTime { get; }
    }

    public class Animator : Behaviour
    {
        public readonly List<string> triggers = new List<string>();
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();

        // Animation events: the method a triggered clip calls on the object's scripts as it ends
        public readonly Dictionary<string, string> clipEndEvents = new Dictionary<string, string>();

        public void SetTrigger(string name)
        {
            triggers.Add(name);
            if (!clipEndEvents.TryGetValue(name, out string method)) return;
            // The event method runs inside SetTrigger, on every script of the object that has it;
            // in Unity an animation event fires in a later frame, when the clip reaches it.
            foreach (MonoBehaviour script in gameObject.GetComponents<MonoBehaviour>())
                script.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(script, null);
        }

        public void SetBool(string name, bool value) => bools[name] = value;
        public bool GetBool(string name) => bools.TryGetValue(name, out var v) && v;
        /// <summary>
        /// A fixed normalized time of 1 for every layer, as if the current state had already played
        /// to its end.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo(1f);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public readonly string header;
        public HeaderAttribute(string header) => this.header = header;
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class SpaceAttribute : Attribute
    {
        public readonly float height;
        public SpaceAttribute(float height = 8f) => this.height = height;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
        public int order { get; set; }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) => this.loadType = loadType;
        public RuntimeInitializeLoadType loadType { get; }
    }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static class Application
    {
        /// <summary>
        /// Settable here; in Unity this value is read-only and reported by the device.
        /// </summary>
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
        /// <summary>
        /// A fixed version and identifier; Unity reads them from the player settings.
        /// </summary>
        public static string version => "1.0.0";
        public static string identifier => "com.ArithmeticCards.Game";
        /// <summary>
        /// Only logs the URL; nothing is opened.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);
    }

    // Kept in memory; with FilePath set, loaded from and written back to that JSON file.
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private static readonly object gate = new object();
        private static string filePath;
        private static bool loaded = true;

        public static string FilePath
        {
            get => filePath;
            set { lock (gate) { filePath = value; loaded = value == null; } }
        }

        public static int GetInt(string key, int defaultValue = 0) => Get(key) is long l ? (int)l : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Get(key) is double d ? (float)d : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Get(key) as string ?? defaultValue;
        public static void SetInt(string key, int value) => Set(key, (long)value);
        public static void SetFloat(string key, float value) => Set(key, (double)value);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static bool HasKey(string key) => Get(key) != null;
        public static void DeleteKey(string key) => Change(() => values.Remove(key));
        public static void DeleteAll() => Change(values.Clear);
        public static void Save() => Change(() => { });

        private static void Set(string key, object value) => Change(() => values[key] = value);

        private static object Get(string key)
        {
            lock (gate)
            {
                Load();
                return values.TryGetValue(key, out var v) ? v : null;
            }
        }

        private static void Change(Action change)
        {
            lock (gate)
            {
                Load();
                change();
                if (filePath == null) return;
                var dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
                Directory.CreateDirectory(dir);
                File.WriteAllText(filePath, JsonConvert.SerializeObject(values, Formatting.Indented));
            }
        }

        private static void Load()
        {
            if (loaded) return;
            loaded = true;
            values.Clear();
            if (!File.Exists(filePath)) return;
            var read = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(filePath));
            foreach (var kv in read ?? new Dictionary<string, object>())
                values[kv.Key] = kv.Value is float or int ? Convert.ToDouble(kv.Value) : kv.Value;
        }
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            if (Engine.resources.TryGetValue(path, out var asset) && asset is T found) return found;
            // Apart from assets registered with the engine, only a text asset loads, and only from
            // a .json file in a Resources folder beside the program; Unity loads any asset type
            // from a Resources folder.
            if (!typeof(T).IsAssignableFrom(typeof(TextAsset))) return null;
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".json");
            if (!File.Exists(file)) return null;
            return (T)(Object)new TextAsset(File.ReadAllText(file)) { name = Path.GetFileName(path) };
        }
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Newtonsoft.Json rules apply here, so public properties are written and private fields
        /// marked SerializeField are not; Unity's JsonUtility writes public and SerializeField
        /// fields and skips properties.
        /// </summary>
        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }

    public static class Input
    {
        /// <summary>
        /// Only the left button (0) ever reports a release; any other button gives false.
        /// </summary>
        public static bool GetMouseButtonUp(int button) => button == 0 && Engine.pointerUp;
    }

    public static class Random
    {
        private static System.Random rng = new System.Random();

        public static void InitState(int seed) => rng = new System.Random(seed);
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);
        /// <summary>
        /// System.Random.NextDouble stays below 1, so maxInclusive itself never comes up; in Unity
        /// the float range includes it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)rng.NextDouble() * (maxInclusive - minInclusive);
    }
}
