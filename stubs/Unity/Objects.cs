// Stand-in for UnityEngine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour and
// Transform, with active/inactive objects, the Awake/OnEnable/Start/Update/LateUpdate/OnGUI/OnDisable/
// OnDestroy messages, coroutines, Instantiate (a clone whose references into the original point into the
// clone) and Destroy. Written from the plugin's calls; no code is taken from Unity. StandIn.Engine runs
// the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public enum FindObjectsSortMode { None }

    public class Object
    {
        private static int _nextId;
        private int _id = ++_nextId;
        internal void NewId() => _id = ++_nextId;
        private string _name = "";
        internal bool Destroyed;

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.Destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => name;

        public static void Destroy(Object obj, float t = 0f) => StandIn.Engine.Destroy(obj, t);
        /// <summary>
        /// This does nothing in the stub. In Unity the object is kept alive when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// This searches only the components of live objects, so asking for GameObject finds
        /// nothing. Unity's FindObjectsByType also returns active game objects.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            StandIn.Engine.Live().Where(c => c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled))
                .OfType<T>().ToArray();

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, position, rotation);

        private static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // Unity can instantiate any Object, such as a ScriptableObject. This stub throws for
            // anything that is neither a game object nor a component.
            if (source == null) throw new ArgumentException("The stand-in only instantiates game objects and components.");
            GameObject copy = StandIn.Cloner.Copy(source, parent, position, rotation);
            return original is Component c ? copy.GetComponent(c.GetType()) : (Object)copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public Transform transform { get; private set; }
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here. Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            StandIn.Engine.Objects.Add(this);
            foreach (Type type in components)
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        // Made by the cloner: no transform yet, the copy's components come later.
        internal GameObject(string name, bool forClone) { this.name = name; StandIn.Engine.Objects.Add(this); }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            if (component is Transform t) transform = t;
            Components.Add(component);
        }

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == _activeSelf) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            if (before != activeInHierarchy) StandIn.Engine.ActiveChanged(this, activeInHierarchy);
        }

        internal void SetActiveQuietly(bool value) => _activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy) StandIn.Engine.Wake(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => !c.Destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => Components.Where(c => !c.Destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (go.Destroyed || (!includeInactive && !go.activeInHierarchy)) return;
            found.AddRange(go.Components.Where(c => !c.Destroyed).OfType<T>());
            foreach (Transform child in go.transform.Children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool Awoken, Started;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (Awoken && gameObject.activeInHierarchy) StandIn.Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> Routines = new List<Coroutine>();

        /// <summary>
        /// On an inactive game object this stub still returns a coroutine, which ends on its first
        /// step without running. Unity refuses to start it and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Routines.Add(coroutine);
            coroutine.Step();            // runs up to its first yield at once
            return coroutine;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    /// <summary>A running coroutine: a stack of enumerators, stepped by the frame loop.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private float _waitUntil = -1f;
        private object _waitFor;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; _stack.Push(routine); }

        internal void Step()
        {
            if (Done) return;
            if (_owner == null || !_owner.gameObject.activeInHierarchy) { Done = true; return; }
            if (Time.time < _waitUntil) return;
            if (_waitFor is Coroutine inner && !inner.Done) return;
            if (_waitFor is AsyncOperation op && !op.isDone) return;
            _waitFor = null;
            _waitUntil = -1f;
            while (_stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                if (!top.MoveNext()) { _stack.Pop(); continue; }
                object current = top.Current;
                switch (current)
                {
                    case IEnumerator nested: _stack.Push(nested); continue;
                    case WaitForSeconds wait: _waitUntil = Time.time + wait.Seconds; return;
                    case Coroutine c: _waitFor = c; return;
                    case AsyncOperation a: _waitFor = a; if (a.isDone) continue; return;
                    default: return;       // null or anything else: the next frame
                }
            }
            Done = true;
        }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
            // Only world position and rotation are kept. With worldPositionStays, Unity's
            // SetParent also adjusts localScale to keep the world scale.
            if (worldPositionStays) { position = pos; rotation = rot; }
            if (wasActive != gameObject.activeInHierarchy) StandIn.Engine.ActiveChanged(gameObject, gameObject.activeInHierarchy);
        }

        internal void SetParentQuietly(Transform newParent)
        {
            _parent = newParent;
            newParent?.Children.Add(this);
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = _parent == null ? point : _parent.InverseTransformPoint(point);
            Vector3 v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) =>
            localRotation = localRotation * Quaternion.Euler(xAngle, yAngle, zAngle);

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (t == other) return true;
            return false;
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.Children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        /// <summary>
        /// A root transform reports 0 here. In Unity its index is its place among the scene's root
        /// objects.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            // Roots are left alone in this stub. Unity reorders them among the scene's root
            // objects.
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Max(0, Math.Min(index, _parent.Children.Count)), this);
        }

        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }
}

namespace StandIn
{
    using UnityEngine;
    using Object = UnityEngine.Object;

    /// <summary>
    /// The engine's loop: the live objects, the messages they are sent, coroutines and delayed destroys.
    /// Whoever plays the host calls <see cref="Frame"/> once a frame.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<(Object target, float at)> Doomed = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Every component of every live game object.</summary>
        public static IEnumerable<Component> Live() =>
            Objects.Where(o => !o.Destroyed).SelectMany(o => o.Components.Where(c => !c.Destroyed)).ToList();

        /// <summary>Runs one frame of <paramref name="seconds"/>: Start, Update, coroutines, LateUpdate,
        /// one OnGUI pass, then the destroys that are due.</summary>
        /// <summary>Whether frames keep pace with the wall clock (work on other threads gets its real time).</summary>
        public static bool RealTime;
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

        public static void Frame(float seconds = 1f / 30f)
        {
            if (RealTime)
            {
                double due = Clock.Elapsed.TotalSeconds + seconds;
                while (Clock.Elapsed.TotalSeconds < due) System.Threading.Thread.Sleep(1);
            }
            Time.deltaTime = seconds;
            Time.unscaledDeltaTime = seconds;
            Time.time += seconds;

            var behaviours = Live().OfType<MonoBehaviour>().ToList();
            foreach (MonoBehaviour b in behaviours)
                if (Running(b) && !b.Started) { b.Started = true; Send(b, "Start"); }
            foreach (MonoBehaviour b in behaviours) if (Running(b)) Send(b, "Update");
            foreach (MonoBehaviour b in behaviours)
            {
                b.Routines.RemoveAll(r => r.Done);
                foreach (Coroutine routine in b.Routines.ToList()) routine.Step();
            }
            foreach (MonoBehaviour b in behaviours) if (Running(b)) Send(b, "LateUpdate");

            ImGui.BeginPass(null);
            // OnGUI runs once per frame here. Unity calls it at least twice a frame, for layout
            // and repaint, and again for each input event.
            foreach (MonoBehaviour b in behaviours) if (Running(b)) Send(b, "OnGUI");
            ImGui.EndPass();

            foreach (var doomed in Doomed.Where(d => d.at <= Time.time).ToList())
            {
                Doomed.Remove(doomed);
                DestroyNow(doomed.target);
            }
            Input.PressedThisFrame.Clear();
        }

        /// <summary>Runs frames for <paramref name="seconds"/> of game time.</summary>
        public static void Run(float seconds, float step = 1f / 30f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += step) Frame(step);
        }

        private static bool Running(Behaviour b) => !b.Destroyed && b.enabled && b.gameObject.activeInHierarchy;

        internal static void Send(Component target, string message)
        {
            Type type = target.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { System.Console.WriteLine($"[stand-in] {type.Name}.{message} threw: {e.InnerException}"); }
        }

        internal static void Wake(Component component)
        {
            if (!(component is Behaviour b)) return;
            if (!b.Awoken) { b.Awoken = true; Send(b, "Awake"); }
            if (b.enabled && !b.Destroyed) Send(b, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            foreach (Component c in go.Components.ToList())
            {
                if (!(c is Behaviour b)) continue;
                if (active && !b.Awoken) Wake(b);
                else if (b.Awoken && b.enabled) Send(b, active ? "OnEnable" : "OnDisable");
            }
            foreach (Transform child in go.transform.Children.ToList())
                if (child.gameObject.activeSelf) ActiveChanged(child.gameObject, active);
        }

        internal static void Destroy(Object target, float delay)
        {
            if (target is null) return;
            Doomed.Add((target, delay <= 0f ? Time.time : Time.time + delay));
        }

        internal static void DestroyNow(Object target)
        {
            if (target is null || target.Destroyed) return;
            if (target is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToList()) DestroyNow(child.gameObject);
                foreach (Component c in go.Components.ToList()) DestroyComponent(c, go.activeInHierarchy);
                go.transform.parent?.Children.Remove(go.transform);
                go.Destroyed = true;
                Objects.Remove(go);
            }
            else if (target is Component component) DestroyComponent(component, component.gameObject.activeInHierarchy);
            else target.Destroyed = true;
        }

        private static void DestroyComponent(Component c, bool active)
        {
            if (c.Destroyed) return;
            if (c is Behaviour b && b.Awoken)
            {
                if (active && b.enabled) Send(b, "OnDisable");
                Send(b, "OnDestroy");
            }
            c.Destroyed = true;
        }

        /// <summary>Destroys every object (the game closing), then forgets the pending destroys.</summary>
        public static void DestroyAll()
        {
            foreach (GameObject go in Objects.Where(o => o.transform.parent == null).ToList()) DestroyNow(go);
            Objects.Clear();
            Doomed.Clear();
        }

        /// <summary>Nothing alive and no keys down, for the next run in the same process. Time runs on, as
        /// Unity's does within one process (a plug-in's statics keep times from the run before).</summary>
        public static void Reset()
        {
            DestroyAll();
            Input.Held.Clear();
            Input.PressedThisFrame.Clear();
        }
    }

    /// <summary>Instantiate's copy: the hierarchy with its components, references into the original
    /// pointing into the copy.</summary>
    internal static class Cloner
    {
        public static GameObject Copy(GameObject source, Transform parent, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(source, map);
            foreach (Object made in map.Values.ToList())
                if (made is Component c) Remap(c, map);
            copy.name = source.name + "(Clone)";
            if (parent != null) copy.transform.SetParentQuietly(parent);
            copy.transform.localPosition = position ?? source.transform.localPosition;
            copy.transform.localRotation = rotation ?? source.transform.localRotation;
            if (parent != null && position.HasValue) copy.transform.position = position.Value;
            if (copy.activeInHierarchy) Engine.ActiveChanged(copy, true);
            return copy;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, true) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            go.SetActiveQuietly(source.activeSelf);
            map[source] = go;
            foreach (Component c in source.Components.Where(c => !c.Destroyed))
            {
                // Every field is copied here, including private fields without SerializeField, and
                // the copy shares the original's lists. Unity's Instantiate copies only serialized
                // fields, copies serialized lists, and leaves other fields at a new instance's
                // defaults.
                var clone = (Component)MemberwiseCopy(c);
                clone.NewId();
                if (clone is Behaviour b) { b.Awoken = false; b.Started = false; }
                if (clone is MonoBehaviour m) typeof(MonoBehaviour).GetField("Routines", BindingFlags.Instance | BindingFlags.NonPublic)
                    .SetValue(m, new List<Coroutine>());
                go.Attach(clone);
                map[c] = clone;
            }
            typeof(Transform).GetField("Children", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(go.transform, new List<Transform>());
            typeof(Transform).GetField("_parent", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(go.transform, null);
            foreach (Transform child in source.transform.Children)
                CopyTree(child.gameObject, map).transform.SetParentQuietly(go.transform);
            return go;
        }

        private static readonly MethodInfo Memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static object MemberwiseCopy(object o) => Memberwise.Invoke(o, null);

        // Fields holding objects of the original (directly, or in arrays and lists) point into the copy.
        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.Name == "Children" || f.Name == "_parent" || f.Name == "Routines") continue;
                    object value = f.GetValue(c);
                    // Only direct fields and arrays are remapped, so a List of objects keeps
                    // pointing at the original. Unity also remaps references held in serialized
                    // lists.
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(c, mapped);
                    else if (value is Object[] array && array.Any(a => a != null && map.ContainsKey(a)))
                    {
                        var copy = (Object[])array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy[i] != null && map.TryGetValue(copy[i], out Object m)) copy[i] = m;
                        f.SetValue(c, copy);
                    }
                }
            }
        }
    }
}
