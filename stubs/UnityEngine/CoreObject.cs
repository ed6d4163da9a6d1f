// Stand-in for the Unity engine: only the members this plug-in uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }

    public class Object
    {
        static int s_nextId;
        internal int m_id = ++s_nextId;
        string m_name = "";
        internal bool m_destroyed, m_dontDestroy;
        public HideFlags hideFlags { get; set; }
        public string name { get => this is Component { m_go: not null } c ? c.m_go.m_name : m_name; set { if (this is Component { m_go: not null } c) c.m_go.m_name = value; else m_name = value; } }
        public int GetInstanceID() => m_id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object x, Object y) => IsNull(x) && IsNull(y) || ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !IsNull(exists);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        // Without a delay it is due at the frame's end whatever the clock reads (a float clock rounds up past its own time).
        public static void Destroy(Object obj, float t) { if (!IsNull(obj)) EngineLoop.s_pendingDestroy.Add((obj, t > 0f ? Time.time + t : float.NegativeInfinity)); }
        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);
        /// <summary>
        /// Only a flag is set, on the component's GameObject for a component; unlike Unity the
        /// object is not moved to a separate scene and no warning is given when it is not a root.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { if (!IsNull(target)) (target is Component c ? c.gameObject : target).m_dontDestroy = true; }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => EngineLoop.Live<T>(false).ToArray();

        public static T Instantiate<T>(T original) where T : Object => (T)EngineLoop.Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)EngineLoop.Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)EngineLoop.Clone(original, null, position, rotation);
        }
    }

    public class Component : Object
    {
        internal GameObject m_go;
        internal bool m_awoken, m_started, m_enabledSent;
        public GameObject gameObject => m_go;
        public Transform transform => m_go.transform;
        public bool CompareTag(string tag) => m_go.tag == tag;
        public T GetComponent<T>() => m_go.GetComponent<T>();
        public Component GetComponent(Type type) => m_go.GetComponent(type);
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => m_go.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => m_go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_go.GetComponentInParent<T>();
        internal bool IsRunning => !m_destroyed && m_go.activeInHierarchy && (this is not Behaviour b || b.enabled);
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set { if (m_Enabled == value) return; m_Enabled = value; if (m_go != null) EngineLoop.Refresh(this); } }
        public bool isActiveAndEnabled => m_Enabled && m_go != null && m_go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!"); return null; }
            var c = new Coroutine(this, routine);
            EngineLoop.s_coroutines.Add(c);
            c.Step();
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.m_done = true; }
        public void StopAllCoroutines() { foreach (var c in EngineLoop.s_coroutines) if (c.m_owner == this) c.m_done = true; }
        public void Invoke(string methodName, float time) => EngineLoop.s_invokes.Add(new EngineLoop.Invocation { owner = this, method = methodName, at = Time.time + time });
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        bool m_active = true;
        internal bool m_wasActive = true;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public SceneManagement.Scene scene { get; } = SceneManagement.SceneManager.GetActiveScene();
        public Transform transform => (Transform)m_components[0];

        public GameObject(string name) { this.name = name; EngineLoop.s_objects.Add(this); AttachTransform(new Transform()); }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }

        void AttachTransform(Transform t) { t.m_go = this; t.m_awoken = true; if (m_components.Count == 0) m_components.Add(t); else m_components[0] = t; }

        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && !m_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { if (m_active == value) return; m_active = value; EngineLoop.RefreshTree(this); }
        public bool CompareTag(string tag) => this.tag == tag;
        internal void SetActiveQuiet(bool value) => m_active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            if (c is Transform t)
            {   // a RectTransform replaces the plain Transform, keeping its place in the hierarchy
                var old = transform;
                t.m_localPosition = old.m_localPosition; t.m_localRotation = old.m_localRotation; t.m_localScale = old.m_localScale;
                t.m_parent = old.m_parent; t.m_children.AddRange(old.m_children);
                foreach (var ch in t.m_children) ch.m_parent = t;
                if (t.m_parent != null) t.m_parent.m_children[t.m_parent.m_children.IndexOf(old)] = t;
                old.m_destroyed = true; AttachTransform(t);
                return t;
            }
            if (c is UI.Graphic && transform is not RectTransform) AddComponent(typeof(RectTransform));   // a Graphic requires a RectTransform
            c.m_go = this;
            m_components.Add(c);
            if (activeInHierarchy) EngineLoop.Refresh(c);
            return c;
        }

        public T GetComponent<T>() { foreach (var c in m_components) if (c is T t && !c.m_destroyed) return t; return default; }
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.m_destroyed);
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            void Walk(GameObject g) { if (!includeInactive && !g.activeInHierarchy) return; list.AddRange(g.GetComponents<T>()); foreach (var ch in g.transform.m_children.ToArray()) Walk(ch.gameObject); }
            Walk(this);
            return list.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null && t.gameObject.activeInHierarchy) return c; }
            return default;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_localPosition, m_localScale = Vector3.one;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new();

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        /// <summary>
        /// A snapshot of the children is enumerated, so reparenting or destroying children inside a
        /// foreach cannot disturb the loop as it can in Unity.
        /// </summary>
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/')) { t = t.m_children.FirstOrDefault(c => c.name == part); if (t == null) return null; }
            return t;
        }
        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_parent) return;
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = parent == null ? Vector3.one : parent.lossyScale;
                m_localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            EngineLoop.RefreshTree(gameObject);
        }
        static float Div(float a, float b) => b == 0 ? a : a / b;
        /// <summary>
        /// A root transform is left where it is here; Unity reorders it among the scene's root
        /// objects.
        /// </summary>
        public void SetSiblingIndex(int index) { if (m_parent == null) return; var l = m_parent.m_children; l.Remove(this); l.Insert(Math.Clamp(index, 0, l.Count), this); }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        public Vector3 localEulerAngles { get => m_localRotation.eulerAngles; set => m_localRotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Vector3 position { get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition); set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
        public Quaternion rotation { get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation; set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 TransformPoint(Vector3 position)
        {
            var p = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, position);
            return m_parent == null ? p : m_parent.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var p = m_parent == null ? position : m_parent.InverseTransformPoint(position);
            p = Quaternion.Inverse(m_localRotation) * (p - m_localPosition);
            return new Vector3(Div(p.x, m_localScale.x), Div(p.y, m_localScale.y), Div(p.z, m_localScale.z));
        }
    }

    public class YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitForSeconds : YieldInstruction { internal float m_seconds; public WaitForSeconds(float seconds) => m_seconds = seconds; }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float m_until;
        public WaitForSecondsRealtime(float time) => m_until = Time.realtimeSinceStartup + time;
        public override bool keepWaiting => Time.realtimeSinceStartup < m_until;
    }
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        readonly Stack<IEnumerator> m_stack = new();
        internal bool m_done, m_endOfFrame;
        float m_waitUntil = float.NegativeInfinity;
        object m_waitOn;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_stack.Push(routine); }

        internal bool Waiting => !Time.Reached(m_waitUntil) || m_waitOn is Coroutine c && !c.m_done || m_waitOn is AsyncOperation a && !a.isDone;
        internal void Step()
        {
            m_waitOn = null; m_endOfFrame = false;
            while (!m_done)
            {
                if (!m_owner || !m_owner.gameObject.activeInHierarchy) { m_done = true; return; }
                var it = m_stack.Peek();
                bool more;
                try { more = it.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); m_done = true; return; }
                if (!more) { m_stack.Pop(); if (m_stack.Count == 0) m_done = true; continue; }
                switch (it.Current)
                {
                    case WaitForSeconds w: m_waitUntil = Time.time + w.m_seconds; return;
                    case WaitForEndOfFrame: m_endOfFrame = true; return;
                    case IEnumerator inner: m_stack.Push(inner); if (inner is CustomYieldInstruction) { if (!inner.MoveNext()) m_stack.Pop(); return; } continue;
                    case Coroutine or AsyncOperation: m_waitOn = it.Current; return;
                    default: return;
                }
            }
        }
        internal void Resume()
        {   // a waiting CustomYieldInstruction on top of the stack is polled once per frame
            if (m_stack.Count > 0 && m_stack.Peek() is CustomYieldInstruction y) { if (y.MoveNext()) return; m_stack.Pop(); }
            Step();
        }
    }

    /// <summary>The stand-in's frame loop: the host program and tests call <see cref="RunFrame"/> once per frame.</summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> s_objects = new();
        internal static readonly List<Coroutine> s_coroutines = new();
        internal static readonly List<(Object obj, float at)> s_pendingDestroy = new();
        internal class Invocation { public MonoBehaviour owner; public string method; public float at; }
        internal static readonly List<Invocation> s_invokes = new();
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new();

        internal static MethodInfo FindMessage(Type t, string name)
        {
            if (s_messages.TryGetValue((t, name), out var m)) return m;
            for (var b = t; b != null && m == null; b = b.BaseType)
                m = b.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0);
            return s_messages[(t, name)] = m;
        }
        internal static void Send(Component c, string message)
        {
            var m = FindMessage(c.GetType(), message);
            if (m == null) return;
            try { var r = m.Invoke(c, null); if (r is IEnumerator e && c is MonoBehaviour mb && message == "Start") mb.StartCoroutine(e); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static IEnumerable<T> Live<T>(bool includeInactive)
        {
            foreach (var g in s_objects.ToArray())
                if (!g.m_destroyed && (includeInactive || g.activeInHierarchy))
                {
                    if (g is T tg) yield return tg;
                    foreach (var c in g.m_components.ToArray()) if (c is T t && !c.m_destroyed) yield return t;
                }
        }

        // Brings one component's Awake/OnEnable/OnDisable up to date with its object's state.
        internal static void Refresh(Component c)
        {
            if (c.m_destroyed || !c.m_go.activeInHierarchy) { if (c.m_enabledSent) { c.m_enabledSent = false; Send(c, "OnDisable"); } return; }
            if (!c.m_awoken) { c.m_awoken = true; Send(c, "Awake"); if (c.m_destroyed) return; }
            bool on = c is not Behaviour b || b.enabled;
            if (on != c.m_enabledSent) { c.m_enabledSent = on; Send(c, on ? "OnEnable" : "OnDisable"); }
        }
        internal static void RefreshTree(GameObject g)
        {
            bool active = g.activeInHierarchy;
            if (active != g.m_wasActive) { g.m_wasActive = active; foreach (var c in g.m_components.ToArray()) Refresh(c); }
            foreach (var ch in g.transform.m_children.ToArray()) RefreshTree(ch.gameObject);
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.m_destroyed) return;
            if (obj is GameObject g)
            {
                foreach (var ch in g.transform.m_children.ToArray()) DestroyNow(ch.gameObject);
                foreach (var c in g.m_components.Skip(1).ToArray()) DestroyNow(c);
                g.transform.m_destroyed = true;
                g.transform.m_parent?.m_children.Remove(g.transform);
                g.m_destroyed = true; s_objects.Remove(g);
            }
            else if (obj is Component c)
            {
                if (c is Transform && !c.m_go.m_destroyed) { DestroyNow(c.m_go); return; }
                if (c.m_enabledSent) { c.m_enabledSent = false; Send(c, "OnDisable"); }
                if (c.m_awoken) Send(c, "OnDestroy");
                c.m_destroyed = true;
                if (c is not Transform) c.m_go.m_components.Remove(c);
                s_invokes.RemoveAll(i => i.owner == c);
            }
            else obj.m_destroyed = true;
        }

        internal static Object Clone(Object original, Transform parent, Vector3? pos = null, Quaternion? rot = null)
        {
            if (original is not GameObject && original is not Component)
            {
                // A shallow copy: reference fields such as a texture's pixel array or a material's
                // color and float tables are shared with the original, so changing the copy
                // changes both, unlike Unity's independent copy.
                var copy = (Object)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(original, null);
                copy.m_id = new Object().m_id;
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var srcGo = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject Make(GameObject s, Transform p)
            {
                var d = new GameObject(s.name) { layer = s.layer, tag = s.tag };
                d.SetActiveQuiet(s.activeSelf); d.m_wasActive = false;
                map[s] = d;
                for (int i = 0; i < s.m_components.Count; i++)
                {
                    var sc = s.m_components[i];
                    Component dc;
                    if (i == 0) { if (sc.GetType() != typeof(Transform)) d.AddComponent(sc.GetType()); dc = d.transform; }
                    else { dc = (Component)Activator.CreateInstance(sc.GetType(), true); dc.m_go = d; d.m_components.Add(dc); }
                    map[sc] = dc;
                }
                var st = s.transform; var dt = d.transform;
                dt.m_localPosition = st.m_localPosition; dt.m_localRotation = st.m_localRotation; dt.m_localScale = st.m_localScale;
                if (p != null) { dt.m_parent = p; p.m_children.Add(dt); }
                foreach (var ch in st.m_children) Make(ch.gameObject, dt);
                return d;
            }
            var root = Make(srcGo, null);
            root.name = srcGo.name + "(Clone)";
            // Every declared instance field of each component type is copied, private and
            // unserialized ones too, whereas Unity copies only serialized fields and leaves the
            // rest at their initial values.
            foreach (var (s, d) in map.ToArray())
                if (s is Component)
                    for (var t = s.GetType(); t != typeof(Component) && t != typeof(Transform); t = t.BaseType)
                        foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            var v = f.GetValue(s);
                            object Map(object x) => x is Object o && map.TryGetValue(o, out var m) ? m : x;
                            if (v is Array a) { var na = (Array)a.Clone(); for (int k = 0; k < na.Length; k++) na.SetValue(Map(na.GetValue(k)), k); v = na; }
                            else if (v is IList l && v.GetType().IsGenericType) { var nl = (IList)Activator.CreateInstance(v.GetType()); foreach (var x in l) nl.Add(Map(x)); v = nl; }
                            else if (v is IEnumerable && v is not string) continue; // other collections are not copied: the copy keeps its own
                            // References to objects inside the cloned tree are redirected to their
                            // copies as in Unity, but plain class instances stay shared by
                            // reference, while Unity gives a serializable class field its own
                            // copy.
                            f.SetValue(d, Map(v));
                        }
            var rt = root.transform;
            if (Resources.IsAsset(srcGo)) root.SetActiveQuiet(true);   // a copy of a prefab asset comes alive, as in Unity
            if (parent != null) rt.SetParent(parent, false);
            if (pos.HasValue) { rt.position = pos.Value; rt.rotation = rot.Value; }
            RefreshTree(root);
            return original is GameObject ? root : map[original];
        }

        static float s_fixedAccum;
        /// <summary>Runs one frame: Start, FixedUpdate, Update, Invokes, coroutines, LateUpdate, end-of-frame coroutines, then advances Time and runs pending Destroys.</summary>
        public static void RunFrame()
        {
            Input.BeginFrame();
            // Destroys asked for between frames belong to the frame that has just ended: done before anything new starts.
            foreach (var p in s_pendingDestroy.ToArray())
                if (Time.Reached(p.at)) { s_pendingDestroy.Remove(p); DestroyNow(p.obj); }
            var comps = Live<Component>(false).Where(c => c is not Transform).ToList();
            foreach (var c in comps) if (!c.m_started && c.m_awoken && c.IsRunning) { c.m_started = true; Send(c, "Start"); }
            // As many fixed steps run as the accumulated time holds, with no cap like Unity's
            // maximumDeltaTime: a deltaTime of 0.1 with a fixedDeltaTime of 0.02 gives five
            // FixedUpdate rounds in one frame.
            for (s_fixedAccum += Time.deltaTime; s_fixedAccum >= Time.fixedDeltaTime - 1e-6f && Time.fixedDeltaTime > 0; s_fixedAccum -= Time.fixedDeltaTime)
                foreach (var c in comps) if (c.m_started && c.IsRunning) Send(c, "FixedUpdate");
            foreach (var c in comps) if (c.m_started && c.IsRunning) Send(c, "Update");
            foreach (var i in s_invokes.ToArray())
            {
                if (!Time.Reached(i.at) || !s_invokes.Contains(i)) continue;
                s_invokes.Remove(i);
                if (!i.owner) { s_invokes.Remove(i); continue; }
                var m = FindMessage(i.owner.GetType(), i.method);
                if (m == null) Debug.LogError("Trying to Invoke method: " + i.owner.GetType().Name + "." + i.method + " couldn't be called.");
                else try { m.Invoke(i.owner, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
            RunCoroutines(false);
            foreach (var c in comps) if (c.m_started && c.IsRunning) Send(c, "LateUpdate");
            RunCoroutines(true);
            Time.Advance();
            foreach (var p in s_pendingDestroy.ToArray())
                if (Time.Reached(p.at)) { s_pendingDestroy.Remove(p); DestroyNow(p.obj); }
            s_coroutines.RemoveAll(c => c.m_done);
        }
        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var c in s_coroutines.ToArray())
            {
                if (c.m_done) continue;
                if (!c.m_owner || !c.m_owner.gameObject.activeInHierarchy) { c.m_done = true; continue; }
                if (c.m_endOfFrame != endOfFrame || c.Waiting) continue;
                c.Resume();
            }
        }
    }
}
