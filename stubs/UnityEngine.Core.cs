// Stand-in for the UnityEngine core (objects, components, transforms, the frame loop and
// coroutines). Unity is not to be had here; this is a small working replacement that the
// example and the tests drive through StubEngine.Frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    /// <summary>Drives the stand-in engine: one call is one frame.</summary>
    public static class StubEngine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        internal static readonly List<Object> Live = new List<Object>();
        public static event Action BeforeUpdate;
        public static event Action AfterFrame;

        public static void Frame(float dt = 1f / 60f)
        {
            Time.Advance(dt);
            BeforeUpdate?.Invoke();
            foreach (var b in Behaviours.ToArray()) if (b.Runnable) b.RunStart();
            foreach (var b in Behaviours.ToArray()) if (b.Runnable) b.Call("Update");
            foreach (var b in Behaviours.ToArray()) if (b.Runnable) b.StepCoroutines();
            foreach (var b in Behaviours.ToArray()) if (b.Runnable) b.Call("LateUpdate");
            AudioSource.AdvanceAll(dt);
            FlushDestroy();
            AfterFrame?.Invoke();
            UnityEngine.InputSystem.Keyboard.EndFrame();
        }

        internal static void FlushDestroy()
        {
            while (PendingDestroy.Count > 0)
            {
                var list = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (var o in list) Object.DestroyNow(o);
            }
        }

        /// <summary>Every live object of a type, for the example and the tests.</summary>
        public static List<T> All<T>() where T : Object => Live.OfType<T>().Where(o => o != null).ToList();
    }

    public class Object
    {
        private static int nextId = 1;
        private readonly int id = nextId++;
        internal bool destroyed;
        private string objName = "";
        public virtual string name { get => objName; set => objName = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public Object() { lock (StubEngine.Live) StubEngine.Live.Add(this); }

        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (t > 0f) { Time.Later(t, () => Destroy(obj)); return; }
            if (!StubEngine.PendingDestroy.Contains(obj)) StubEngine.PendingDestroy.Add(obj);
        }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) DestroyNow(obj); }

        internal static void DestroyNow(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) { go.DestroyTree(); return; }
            // A Transform asked to be destroyed is silently kept here, while Unity refuses it and
            // logs an error.
            if (obj is Transform) return;
            if (obj is Component c) { c.gameObject?.RemoveComponent(c); c.OnRemoved(); }
            obj.destroyed = true;
            lock (StubEngine.Live) StubEngine.Live.Remove(obj);
        }

        /// <summary>
        /// Does nothing in this stub; Unity moves the object to a scene that is kept when other
        /// scenes load, so nothing here separates such objects from others.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent);
        public static Object Instantiate(Object original) => CloneObject(original, null);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)CloneObject(original, parent);

        private static Object CloneObject(Object original, Transform parent)
        {
            if (original is GameObject g) return g.Clone(parent);
            if (original is Component c) { var go = c.gameObject.Clone(parent); return go.GetComponent(c.GetType()); }
            var copy = (Object)original.MemberwiseClone();
            copy.ResetIdentity();
            return copy;
        }

        internal void ResetIdentity()
        {
            typeof(Object).GetField("id", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this, nextId++);
            destroyed = false;
            lock (StubEngine.Live) StubEngine.Live.Add(this);
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            lock (StubEngine.Live)
                return StubEngine.Live.OfType<T>().Where(o => !o.destroyed && (includeInactive || !(o is Component c) || c.gameObject.activeInHierarchy)).ToArray();
        }
        public static Object[] FindObjectsOfType(Type type)
        {
            lock (StubEngine.Live)
                return StubEngine.Live.Where(o => !o.destroyed && type.IsInstanceOfType(o) && (!(o is Component c) || c.gameObject.activeInHierarchy)).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool active = true;
        public Transform transform { get; private set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            foreach (var t in types) AddComponent(t);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            bool now = activeInHierarchy;
            if (was != now) NotifyActive(now);
        }

        internal void NotifyActive(bool now)
        {
            foreach (var c in components.ToArray()) if (c is MonoBehaviour mb) mb.ActiveChanged(now);
            foreach (var child in transform.Children.ToArray()) if (child.gameObject.activeSelf) child.gameObject.NotifyActive(now);
        }

        public bool CompareTag(string t) => tag == t;

        private void Attach(Component c) { c.gameObject = this; c.name = name; components.Add(c); }
        internal void RemoveComponent(Component c) { components.Remove(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) || ((type.Namespace == "UnityEngine.UI" || type == typeof(Canvas)) && !(transform is RectTransform)))
            {
                if (transform is RectTransform) return type == typeof(RectTransform) ? transform : AddComponent(type);
                var rt = new RectTransform();
                transform.ReplaceWith(rt);
                components.Remove(transform);
                transform.destroyed = true;
                transform = rt;
                Attach(rt);
                if (type == typeof(RectTransform)) return rt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb) mb.Added();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); Collect(result, includeInactive); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => GetComponentsInChildren<Component>(includeInactive).Where(type.IsInstanceOfType).ToArray();
        internal void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            list.AddRange(GetComponents<T>());
            foreach (var child in transform.Children) child.gameObject.Collect(list, includeInactive);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        public static GameObject Find(string name)
        {
            lock (StubEngine.Live)
                return StubEngine.Live.OfType<GameObject>().FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && (g.name == name || PathOf(g) == name.TrimStart('/')));
        }
        private static string PathOf(GameObject g) => g.transform.parent == null ? g.name : PathOf(g.transform.parent.gameObject) + "/" + g.name;

        internal void DestroyTree()
        {
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            if (activeInHierarchy) foreach (var c in components.ToArray()) if (c is MonoBehaviour mb && mb.enabled) mb.Call("OnDisable");
            foreach (var c in components.ToArray()) { c.OnRemoved(); c.destroyed = true; lock (StubEngine.Live) StubEngine.Live.Remove(c); }
            transform.SetParent(null);
            destroyed = true;
            lock (StubEngine.Live) StubEngine.Live.Remove(this);
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name) { layer = layer, tag = tag, active = false };
            if (transform is RectTransform) copy.AddComponent<RectTransform>();
            transform.CopyTo(copy.transform);
            copy.transform.SetParent(parent, false);
            foreach (var c in components)
            {
                if (c is Transform) continue;
                var cc = copy.AddComponentCopy(c);
            }
            foreach (var child in transform.Children) child.gameObject.Clone(copy.transform);
            copy.SetActive(active);
            return copy;
        }
        private Component AddComponentCopy(Component src)
        {
            var c = (Component)Activator.CreateInstance(src.GetType(), true);
            for (Type t = src.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.DeclaringType != typeof(MonoBehaviour) && f.DeclaringType != typeof(Behaviour)) f.SetValue(c, f.GetValue(src));
            Attach(c);
            if (c is MonoBehaviour mb) mb.Added();
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => gameObject.GetComponentsInChildren(includeInactive, result);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        internal virtual void OnRemoved() { }
    }

    public class Behaviour : Component
    {
        private bool on = true;
        public bool enabled
        {
            get => on;
            set { if (on == value) return; on = value; if (this is MonoBehaviour mb && gameObject != null && gameObject.activeInHierarchy) mb.EnabledChanged(value); }
        }
        public bool isActiveAndEnabled => on && gameObject != null && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal object Waiting;
        internal float WaitUntilTime;
        internal bool Done;
    }

    public class YieldInstruction { }
    public class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float Seconds; public WaitForSeconds(float seconds) { Seconds = seconds; } }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction { private readonly Func<bool> p; public WaitUntil(Func<bool> predicate) { p = predicate; } public override bool keepWaiting => !p(); }
    public sealed class WaitWhile : CustomYieldInstruction { private readonly Func<bool> p; public WaitWhile(Func<bool> predicate) { p = predicate; } public override bool keepWaiting => p(); }

    public class MonoBehaviour : Behaviour
    {
        private bool awoken, started;
        private readonly List<Coroutine> routines = new List<Coroutine>();

        internal bool Runnable => !destroyed && enabled && gameObject != null && gameObject.activeInHierarchy && awoken;

        internal void Added()
        {
            StubEngine.Behaviours.Add(this);
            if (gameObject.activeInHierarchy) Wake();
        }
        private void Wake()
        {
            if (awoken) return;
            awoken = true;
            Call("Awake");
            if (!destroyed && enabled) Call("OnEnable");
        }
        internal void ActiveChanged(bool now)
        {
            if (now) { if (!awoken) { Wake(); return; } if (enabled) Call("OnEnable"); }
            else if (awoken && enabled) { routines.Clear(); Call("OnDisable"); }
        }
        internal void EnabledChanged(bool now)
        {
            if (!awoken) return;
            if (now) Call("OnEnable"); else { Call("OnDisable"); }
        }
        internal void RunStart() { if (started) return; started = true; Call("Start"); }

        internal override void OnRemoved()
        {
            StubEngine.Behaviours.Remove(this);
            routines.Clear();
            if (awoken) Call("OnDestroy");
        }

        internal void Call(string method)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try
                {
                    var r = m.Invoke(this, null);
                    if (r is IEnumerator e) StartCoroutine(e);
                }
                catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
                return;
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine();
            c.Stack.Push(routine);
            routines.Add(c);
            Step(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.Done = true; routines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) { routines.RemoveAll(c => c.Stack.Contains(routine)); }
        public void StopAllCoroutines() { routines.Clear(); }
        public void Invoke(string methodName, float time) { Time.Later(time, () => { if (this != null) Call(methodName); }); }

        internal void StepCoroutines()
        {
            foreach (var c in routines.ToArray())
            {
                if (c.Done) { routines.Remove(c); continue; }
                if (c.Waiting is WaitForSeconds && Time.time < c.WaitUntilTime) continue;
                if (c.Waiting is IEnumerator wait && wait.MoveNext()) continue;
                if (c.Waiting is Coroutine other && !other.Done) continue;
                Step(c);
            }
        }

        private void Step(Coroutine c)
        {
            c.Waiting = null;
            while (c.Stack.Count > 0)
            {
                var top = c.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.Done = true; routines.Remove(c); return; }
                if (!more) { c.Stack.Pop(); continue; }
                object y = top.Current;
                if (y is WaitForSeconds w) { c.Waiting = w; c.WaitUntilTime = Time.time + w.Seconds; return; }
                if (y is CustomYieldInstruction cy) { if (!cy.keepWaiting) continue; c.Waiting = cy; return; }
                if (y is IEnumerator inner) { c.Stack.Push(inner); continue; }
                if (y is Coroutine other) { c.Waiting = other; return; }
                // WaitForEndOfFrame is handled like null in this stub and resumes in the next
                // frame's coroutine step, whereas Unity resumes it at the end of the same frame,
                // after rendering.
                return; // null, WaitForEndOfFrame and the rest wait one frame
            }
            c.Done = true;
            routines.Remove(c);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parentT;
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root => parentT == null ? this : parentT.root;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p != null && p.destroyed) p = null;
            Vector3 wp = position; Quaternion wr = rotation;
            bool was = gameObject != null && gameObject.activeInHierarchy;
            parentT?.Children.Remove(this);
            parentT = p;
            p?.Children.Add(this);
            if (worldPositionStays) { position = wp; rotation = wr; }
            bool now = gameObject != null && gameObject.activeInHierarchy;
            if (was != now && gameObject.activeSelf) gameObject.NotifyActive(now);
        }

        internal void ReplaceWith(Transform other)
        {
            other.parentT = parentT;
            if (parentT != null) parentT.Children[parentT.Children.IndexOf(this)] = other;
            foreach (var c in Children) { c.parentT = other; other.Children.Add(c); }
            Children.Clear();
            parentT = null;
            CopyTo(other);
        }
        internal virtual void CopyTo(Transform other) { other.localPosition = localPosition; other.localRotation = localRotation; other.localScale = localScale; }

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 d = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(s.x == 0 ? 0 : d.x / s.x, s.y == 0 ? 0 : d.y / s.y, s.z == 0 ? 0 : d.z / s.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public void LookAt(Vector3 worldPosition) { var d = worldPosition - position; if (d.sqrMagnitude > 0) rotation = Quaternion.LookRotation(d); }
        public void LookAt(Transform target) { LookAt(target.position); }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void Rotate(Vector3 euler) { localRotation = localRotation * Quaternion.Euler(euler); }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentT) if (t == p) return true; return false; }
        public void SetAsLastSibling() { if (parentT == null) return; parentT.Children.Remove(this); parentT.Children.Add(this); }
        public void SetAsFirstSibling() { if (parentT == null) return; parentT.Children.Remove(this); parentT.Children.Insert(0, this); }
        public void SetSiblingIndex(int i) { if (parentT == null) return; parentT.Children.Remove(this); parentT.Children.Insert(Math.Max(0, Math.Min(i, parentT.Children.Count)), this); }
        public int GetSiblingIndex() => parentT == null ? 0 : parentT.Children.IndexOf(this);
        public void DetachChildren() { foreach (var c in Children.ToArray()) c.SetParent(null); }
    }

    public static class Time
    {
        private static readonly List<(float at, Action act)> later = new List<(float, Action)>();
        public static float deltaTime { get; private set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; private set; } = 1f / 60f;
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float timeSinceLevelLoad => time;
        public static double timeAsDouble => time;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            var due = later.Where(l => l.at <= time).ToList();
            foreach (var d in due) { later.Remove(d); d.act(); }
        }
        internal static void Later(float seconds, Action act) { later.Add((time + seconds, act)); }
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "stub-persistent");
        /// <summary>
        /// Points at the temp folder in this stub; Unity gives the game's data folder (the Assets
        /// folder in the editor).
        /// </summary>
        public static string dataPath { get; set; } = System.IO.Path.GetTempPath();
        public static bool isFocused { get; set; } = true;
        /// <summary>
        /// Always true here; Unity reports false while the editor is not in play mode.
        /// </summary>
        public static bool isPlaying => true;
        /// <summary>
        /// A fixed value in this stub; Unity returns the version set in the project's player
        /// settings.
        /// </summary>
        public static string version => "1.0";
        public static int targetFrameRate { get; set; } = 60;
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        /// <summary>
        /// Does nothing here; Unity opens the address in the system's default handler, such as the
        /// browser.
        /// </summary>
        public static void OpenURL(string url) { }
    }
    public enum SystemLanguage { English, German, Unknown }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("[Warning] " + message); }
        public static void LogError(object message) { Console.Error.WriteLine("[Error] " + message); }
        public static void LogException(Exception e) { Console.Error.WriteLine("[Exception] " + e); }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { lock (StubEngine.Live) return StubEngine.Live.OfType<T>().Where(o => !o.destroyed).ToArray(); }
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
        /// <summary>
        /// Always returns null in this stub, whatever the path; Unity loads the asset found at that
        /// path under a Resources folder, and gives null only when none matches.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
    }
    /// <summary>
    /// Always reports done here; a real Unity operation is not done until its work has finished.
    /// </summary>
    public class AsyncOperation : YieldInstruction { public bool isDone => true; }

    public static class Cursor
    {
        public static bool visible { get; set; }
        /// <summary>
        /// Starts Locked here and the cursor starts hidden (visible defaults to false); in Unity
        /// the defaults are None and visible.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
    }
    public enum CursorLockMode { None, Locked, Confined }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Fixed to false in this stub; Unity reports whether the current device and graphics API
        /// support async GPU readback.
        /// </summary>
        public static bool supportsAsyncGPUReadback => false;
        /// <summary>
        /// Uses the machine name here; Unity returns an identifier built for the device, not its
        /// network name.
        /// </summary>
        public static string deviceUniqueIdentifier => Environment.MachineName;
        public static int processorCount => Environment.ProcessorCount;
    }

    /// <summary>
    /// A static class with a fixed table of names in this stub; Unity's LayerMask is a struct, and
    /// its layer names come from the project's tag and layer settings.
    /// </summary>
    public static class LayerMask
    {
        private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor", "Room", "InteractableObject", "Foliage", "Colliders", "PhysicsObject", "Triggers", "MapRadar", "NavigationSurface", "ScanNode", "Enemies", "Anomaly", "LineOfSight", "Ship", "Unused", "Terrain", "PlaceableShipObjects", "PlacementBlocker", "Railing", "DecalStickableSurface", "CompanyCruiser" };
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (var n in layerNames) { int i = NameToLayer(n); if (i >= 0) m |= 1 << i; } return m; }
        public static int NameToLayer(string n) => Array.IndexOf(names, n);
        public static string LayerToName(int i) => i >= 0 && i < names.Length ? names[i] : "";
    }
}
