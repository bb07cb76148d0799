// Stand-in for the engine (UnityEngine), not the engine's code: objects, game objects, components,
// the transform hierarchy, messages, coroutines, Instantiate and Destroy, and the frame loop, written
// for this project so its scripts run outside the engine. Time.StandInRunFrame is the one member
// that is not the engine's: it advances time and runs one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's object model in plain managed code. Object equality treats destroyed
    /// objects as null. A game object holds its Transform first and other components after it. The
    /// static Engine class keeps every MonoBehaviour and the pending destroys, delivers messages by
    /// reflection, and runs one frame's callbacks when Time.StandInRunFrame is called. Instantiate
    /// builds an inactive copy of the hierarchy, points references into it at the copies, then
    /// activates it.
    /// </summary>
    public class Object
    {
        private bool m_standInDestroyed;

        private string m_name;

        public virtual string name { get { return m_name; } set { m_name = value; } }

        internal bool IsDestroyed { get { return m_standInDestroyed; } }

        internal void MarkDestroyed() { m_standInDestroyed = true; }

        private static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.m_standInDestroyed; }

        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a)) return IsNull(b);
            return !IsNull(b) && ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static implicit operator bool(Object o) { return !IsNull(o); }

        public override bool Equals(object o) { return o is Object && this == (Object)o; }

        public override int GetHashCode() { return base.GetHashCode(); }

        /// <summary>
        /// This returns only the name, whereas the engine's ToString also appends the type in
        /// parentheses.
        /// </summary>
        public override string ToString() { return name; }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Engine.Clone(original, parent, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Engine.Clone(original, null, true, position, rotation);
        }

        // Takes effect at the end of the frame.
        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        public static void Destroy(Object obj, float t)
        {
            if (!IsNull(obj)) Engine.PendingDestroys.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }

        public static void DestroyImmediate(Object obj) { Engine.DestroyNow(obj); }
    }

    public class ScriptableObject : Object
    {
    }

    public class GameObject : Object
    {
        private bool m_activeSelf = true;
        internal readonly List<Component> Components = new List<Component>();

        public string tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            Transform t = new Transform();
            t.Attach(this);
            Components.Add(t);
        }

        public Transform transform { get { return (Transform)Components[0]; } }

        public GameObject gameObject { get { return this; } }

        public bool activeSelf { get { return m_activeSelf; } }

        public bool activeInHierarchy
        {
            get { return m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public bool CompareTag(string t) { return tag == t; }

        // Awake (once) and OnEnable run for what becomes active; OnDisable for what stops being.
        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            MonoBehaviour[] before = wasActive ? GetComponentsInChildren<MonoBehaviour>(false) : null;
            m_activeSelf = value;
            if (!wasActive && activeInHierarchy)
            {
                Engine.Activate(this);
            }
            else if (wasActive && !activeInHierarchy)
            {
                foreach (MonoBehaviour b in before) if (b.enabled) Engine.Send(b, "OnDisable");
            }
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            Components.Add(c);
            MonoBehaviour b = c as MonoBehaviour;
            if (b != null)
            {
                Engine.Behaviours.Add(b);
                if (activeInHierarchy) Engine.Wake(b);
            }
            return c;
        }

        public T GetComponent<T>() { return transform.GetComponent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return transform.GetComponentsInChildren<T>(includeInactive); }

        public void SendMessage(string methodName, object value)
        {
            // A message that no component has a method for is silently ignored here, whereas the
            // engine by default logs an error for a missing receiver.
            foreach (Component c in Components.ToArray())
            {
                MonoBehaviour b = c as MonoBehaviour;
                if (b != null && !b.IsDestroyed) Engine.Send(b, methodName, value);
            }
        }

        public void SendMessage(string methodName) { SendMessage(methodName, null); }
    }

    public class Component : Object
    {
        private GameObject m_gameObject;

        internal void Attach(GameObject go) { m_gameObject = go; }

        // A component shares its game object's name.
        public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }

        public GameObject gameObject { get { return m_gameObject; } }

        public Transform transform { get { return m_gameObject.transform; } }

        public T GetComponent<T>()
        {
            foreach (Component c in m_gameObject.Components) if (!c.IsDestroyed && c is T) return (T)(object)c;
            return default(T);
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        // Depth first, this object first; inactive objects are passed over unless asked for.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> res = new List<T>();
            Collect(transform, includeInactive, res);
            return res.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> res)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.Components) if (!c.IsDestroyed && c is T) res.Add((T)(object)c);
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), includeInactive, res);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                T c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        public void SendMessage(string methodName, object value) { m_gameObject.SendMessage(methodName, value); }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                MonoBehaviour b = this as MonoBehaviour;
                if (b != null && gameObject.activeInHierarchy && b.Awoken) Engine.Send(b, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled { get { return m_enabled && gameObject != null && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken;
        internal bool Started;
        internal readonly List<Coroutine> Routines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The coroutine starts even when the game object is inactive, whereas the engine
            // refuses and logs an error.
            Coroutine c = new Coroutine(routine);
            Routines.Add(c);
            // Runs up to its first yield at once.
            c.Step();
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) { routine.Done = true; Routines.Remove(routine); }
        }
    }

    public class YieldInstruction
    {
    }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly IEnumerator m_routine;
        private float m_resumeAt;
        internal bool Done;

        internal Coroutine(IEnumerator routine) { m_routine = routine; }

        // Advances the routine when its wait (game time) is over; a null yield waits one frame.
        internal void Step()
        {
            if (Done || Time.time < m_resumeAt) return;
            if (!m_routine.MoveNext()) { Done = true; return; }
            WaitForSeconds w = m_routine.Current as WaitForSeconds;
            // Any yield other than WaitForSeconds, including a nested Coroutine, waits exactly one
            // frame here, whereas the engine waits for a yielded coroutine to finish.
            m_resumeAt = w != null ? Time.time + w.Seconds : 0f;
        }
    }

    public class Transform : Component
    {
        private Transform m_parent;
        private readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get { return m_parent; }
            set { SetParent(value, true); }
        }

        public Transform root { get { return m_parent == null ? this : m_parent.root; } }

        public int childCount { get { return m_children.Count; } }

        public Transform GetChild(int index) { return m_children[index]; }

        public void SetParent(Transform newParent) { SetParent(newParent, true); }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = newParent;
            if (newParent != null) newParent.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            // Only the change to active is handled. Moving under an inactive parent sends no
            // OnDisable here, though the engine sends it.
            if (!wasActive && gameObject.activeInHierarchy) Engine.Activate(gameObject);
        }

        internal void DetachForDestroy()
        {
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = null;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return m_parent == null ? local : m_parent.localToWorldMatrix * local;
            }
        }

        public Vector3 position
        {
            get { return m_parent == null ? localPosition : m_parent.TransformPoint(localPosition); }
            set { localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? localRotation : m_parent.rotation * localRotation; }
            set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public Vector3 localEulerAngles
        {
            get { return localRotation.eulerAngles; }
            set { localRotation = Quaternion.Euler(value); }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 right { get { return rotation * Vector3.right; } }

        public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }

        public Vector3 InverseTransformPoint(Vector3 p) { return localToWorldMatrix.inverse.MultiplyPoint3x4(p); }

        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }

        // Rotates by Euler angles about the object's own axes.
        public void Rotate(Vector3 eulers) { localRotation = localRotation * Quaternion.Euler(eulers); }
    }

    public static class Time
    {
        /// <summary>
        /// This is a writable field here, unlike the engine's read-only property, and
        /// StandInRunFrame overwrites it each frame.
        /// </summary>
        public static float deltaTime = 0.02f;
        public static float time;

        /// <summary>
        /// Not the engine's: advances game time by deltaTime and runs one frame, as the engine's
        /// player loop would (Start where due, Update, coroutines, LateUpdate, FixedUpdate, then
        /// pending destroys).
        /// </summary>
        public static void StandInRunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            time += deltaTime;
            Engine.RunFrame();
        }
    }

    internal static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<KeyValuePair<Object, float>> PendingDestroys = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<string, MethodInfo> s_methods = new Dictionary<string, MethodInfo>();

        private static bool Runs(MonoBehaviour b)
        {
            return !b.IsDestroyed && b.enabled && b.gameObject.activeInHierarchy;
        }

        internal static void RunFrame()
        {
            Behaviours.RemoveAll(b => b.IsDestroyed);
            MonoBehaviour[] all = Behaviours.ToArray();
            foreach (MonoBehaviour b in all)
            {
                if (Runs(b) && !b.Started) { b.Started = true; Send(b, "Start"); }
            }
            foreach (MonoBehaviour b in all) if (Runs(b) && b.Started) Send(b, "Update");
            foreach (MonoBehaviour b in all)
            {
                // A disabled behaviour's coroutines pause here and resume on reactivation. The
                // engine keeps running them while the behaviour is disabled and stops them for
                // good when the game object is deactivated.
                if (!Runs(b)) continue;
                foreach (Coroutine c in b.Routines.ToArray()) c.Step();
                b.Routines.RemoveAll(c => c.Done);
            }
            foreach (MonoBehaviour b in all) if (Runs(b) && b.Started) Send(b, "LateUpdate");
            // FixedUpdate runs once per frame, after LateUpdate. The engine runs it on its own
            // fixed timestep, zero or more times per frame, before Update.
            foreach (MonoBehaviour b in all) if (Runs(b) && b.Started) Send(b, "FixedUpdate");

            KeyValuePair<Object, float>[] due = PendingDestroys.FindAll(p => p.Value <= Time.time).ToArray();
            PendingDestroys.RemoveAll(p => p.Value <= Time.time);
            foreach (KeyValuePair<Object, float> p in due) DestroyNow(p.Key);
        }

        // Calls a message by name, public or private, on the component's runtime type.
        internal static void Send(MonoBehaviour b, string message, object arg = null)
        {
            Type type = b.GetType();
            string key = type.FullName + ":" + message;
            MethodInfo m;
            if (!s_methods.TryGetValue(key, out m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                {
                    foreach (MethodInfo mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (mi.Name == message && mi.GetParameters().Length <= 1) { m = mi; break; }
                    }
                }
                s_methods[key] = m;
            }
            if (m == null) return;
            object result = m.Invoke(b, m.GetParameters().Length == 1 ? new object[] { arg } : null);
            IEnumerator routine = result as IEnumerator;
            if (routine != null) b.StartCoroutine(routine);
        }

        internal static void Wake(MonoBehaviour b)
        {
            if (b.Awoken) return;
            b.Awoken = true;
            Send(b, "Awake");
            if (b.enabled && !b.IsDestroyed) Send(b, "OnEnable");
        }

        internal static void Activate(GameObject go)
        {
            foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(false))
            {
                if (b.Awoken) { if (b.enabled) Send(b, "OnEnable"); }
                else Wake(b);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.IsDestroyed) return;
            GameObject go = obj as GameObject;
            if (go != null)
            {
                bool active = go.activeInHierarchy;
                Transform[] all = go.GetComponentsInChildren<Transform>(true);
                foreach (Transform t in all)
                {
                    foreach (Component c in t.gameObject.Components.ToArray())
                    {
                        MonoBehaviour b = c as MonoBehaviour;
                        if (b != null && active && b.enabled && b.Awoken) Send(b, "OnDisable");
                        if (b != null && b.Awoken) Send(b, "OnDestroy");
                        c.MarkDestroyed();
                    }
                    t.gameObject.MarkDestroyed();
                }
                go.transform.DetachForDestroy();
                return;
            }
            Component comp = obj as Component;
            if (comp != null)
            {
                MonoBehaviour b = comp as MonoBehaviour;
                // Destroying a single component sends no OnDestroy here, though the engine sends
                // it to an awoken behaviour.
                if (b != null && b.Awoken && b.isActiveAndEnabled) Send(b, "OnDisable");
                comp.gameObject.Components.Remove(comp);
            }
            obj.MarkDestroyed();
        }

        // Copies a game object (or a component's game object) with its children and components;
        // references into the copied hierarchy are pointed at the copies.
        internal static Object Clone(Object original, Transform parent, bool worldPose, Vector3 pos, Quaternion rot)
        {
            Component asComp = original as Component;
            GameObject src = asComp != null ? asComp.gameObject : (GameObject)original;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyTree(src, map);
            copy.name = src.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> p in map)
            {
                if (p.Key is Component && !(p.Key is Transform)) CopyFields(p.Key, p.Value, map);
            }
            if (parent != null) copy.transform.SetParent(parent, false);
            if (worldPose)
            {
                copy.transform.position = pos;
                copy.transform.rotation = rot;
            }
            copy.SetActive(src.activeSelf);
            return asComp != null ? map[asComp] : copy;
        }

        private static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            GameObject dst = new GameObject(src.name);
            dst.tag = src.tag;
            // Built inactive so nothing wakes before every field is copied.
            dst.SetActive(false);
            map[src] = dst;
            map[src.transform] = dst.transform;
            dst.transform.localPosition = src.transform.localPosition;
            dst.transform.localRotation = src.transform.localRotation;
            dst.transform.localScale = src.transform.localScale;
            foreach (Component c in src.Components)
            {
                if (c is Transform || c.IsDestroyed) continue;
                Component n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.Attach(dst);
                dst.Components.Add(n);
                MonoBehaviour b = n as MonoBehaviour;
                if (b != null) Behaviours.Add(b);
                map[c] = n;
            }
            for (int i = 0; i < src.transform.childCount; i++)
            {
                GameObject child = CopyTree(src.transform.GetChild(i).gameObject, map);
                child.transform.SetParent(dst.transform, false);
                child.SetActive(src.transform.GetChild(i).gameObject.activeSelf);
            }
            return dst;
        }

        // Public fields are copied, as the engine copies serialized ones; private state starts fresh.
        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly) continue;
                    // Private fields marked SerializeField are not copied here. A public field
                    // holding a plain class, dictionary or other non-Object value keeps the
                    // original's reference, whereas the engine deep-copies serializable classes
                    // and does not carry over types it cannot serialize.
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
            Behaviour fb = from as Behaviour;
            if (fb != null) ((Behaviour)to).enabled = fb.enabled;
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            Object o = value as Object;
            if (o != null)
            {
                Object mapped;
                return map.TryGetValue(o, out mapped) ? mapped : o;
            }
            Array arr = value as Array;
            if (arr != null)
            {
                Array res = (Array)arr.Clone();
                for (int i = 0; i < res.Length; i++) res.SetValue(Remap(res.GetValue(i), map), i);
                return res;
            }
            IList list = value as IList;
            if (list != null && value.GetType().IsGenericType)
            {
                IList res = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) res.Add(Remap(item, map));
                return res;
            }
            return value;
        }
    }
}
