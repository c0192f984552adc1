// Stand-in for Unity's UnityEngine.Object, Component, Behaviour and MonoBehaviour (with coroutines): Unity's
// null for destroyed objects, Destroy/Instantiate, FindObjectsByType and the messages (Awake, OnEnable, ...)
// sent by reflection, as the engine sends them. The frame loop that sends Start/Update lives in EngineLoop.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public class Object
    {
        // Every object made and not yet destroyed, in creation order: the frame loop and FindObjectsByType read it.
        internal static readonly List<Object> s_live = new List<Object>();
        private static int s_nextId;
        private readonly int m_id = --s_nextId;
        private string m_name = "";
        internal bool m_destroyed;

        public Object() { s_live.Add(this); }

        public virtual string name { get => m_name; set => m_name = value ?? ""; }

        public int GetInstanceID() => m_id;

        private static bool IsNull(Object o) => (object)o == null || o.m_destroyed;

        public static bool operator ==(Object a, Object b) =>
            IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => m_id;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Unity destroys at the end of the frame; here it is at once, which the callers can't tell apart.
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            // A Transform goes only with its GameObject, as in Unity.
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) { if (!(c is Transform)) c.DestroyComponent(); }
            else obj.MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            m_destroyed = true;
            s_live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            // As in Unity, objects on inactive GameObjects are left out.
            List<T> found = new List<T>();
            foreach (Object o in s_live)
                if (o is T t && !o.m_destroyed && (!(o is Component c) || c.gameObject.activeInHierarchy)
                    && (!(o is GameObject g) || g.activeInHierarchy))
                    found.Add(t);
            return found.ToArray();
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Clone(original, parent, worldPositionStays, null, default);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, false, position, rotation);

        private static Object Clone(Object original, Transform parent, bool stays, Vector3? position, Quaternion rotation)
        {
            GameObject source = original is Component oc ? oc.gameObject : original as GameObject;
            if (source == null) throw new ArgumentException("The Object you want to instantiate is null.");
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = source.CopyTree(map);
            copy.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, map);
            Transform t = copy.transform;
            if (position.HasValue) { t.position = position.Value; t.rotation = rotation; }
            if (parent != null) t.SetParent(parent, stays);
            copy.Wake();
            return map[original];
        }

        // Instantiate copies what Unity serializes: the engine's own state and public fields, with nested
        // [Serializable] classes, lists and arrays as copies; references into the copied tree point at the copies.
        // Other fields keep what the new object's constructor gave them.
        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != null && type != typeof(Component) && type != typeof(object); type = type.BaseType)
            {
                if (type == typeof(MonoBehaviour)) continue;
                bool engine = type.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((engine || (f.IsPublic && !f.IsNotSerialized)) && CopyValue(f.GetValue(from), map, out object value))
                        f.SetValue(to, value);
            }
        }

        private static bool CopyValue(object value, Dictionary<Object, Object> map, out object copy)
        {
            copy = value;
            if (value == null || value is string || value.GetType().IsValueType) return true;
            if (value is Object o) { if (map.TryGetValue(o, out Object mapped)) copy = mapped; return true; }
            Type type = value.GetType();
            if (value is Array array)
            {
                Array items = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) if (CopyValue(array.GetValue(i), map, out object item)) items.SetValue(item, i);
                copy = items;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList items = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) items.Add(CopyValue(item, map, out object c) ? c : null);
                copy = items;
                return true;
            }
            if (!type.IsSerializable || value is Delegate || type.Assembly == typeof(object).Assembly) return false;
            copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true) : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
            CopyFields(value, copy, map);
            return true;
        }

        // Sends a Unity message (any visibility, inherited too) if the object's class has it. As in Unity, an
        // exception is logged and goes no further than the message.
        internal static void Send(object target, string message)
        {
            MethodInfo m = Message(target.GetType(), message);
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogError(target.GetType().Name + "." + message + ": " + e.InnerException); }
        }

        // Looked up once per class and message, as the frame loop asks every frame.
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        private static MethodInfo Message(Type type, string message)
        {
            if (s_messages.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return s_messages[(type, message)] = found;
        }
    }

    public class Component : Object
    {
        // AddComponent sets this before the constructor runs, so a component's constructor can reach its GameObject.
        [ThreadStatic] internal static GameObject s_adding;
        internal GameObject m_gameObject = s_adding;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive) => m_gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();

        internal void DestroyComponent()
        {
            if (this is Behaviour b && b.isActiveAndEnabled) Send(this, "OnDisable");
            m_gameObject.m_components.Remove(this);
            if (this is MonoBehaviour mb) { mb.m_coroutines.Clear(); if (mb.m_awoken) Send(this, "OnDestroy"); }
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_gameObject != null && m_gameObject.activeInHierarchy && this is MonoBehaviour mb && mb.m_awoken)
                    Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started;
        internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();

        // Runs the iterator at once to its first yield, as Unity does; the rest runs in EngineLoop's frames.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine(routine);
            if (c.Step()) m_coroutines.Add(c);
            return c;
        }

        // Called once a frame by EngineLoop, after Update.
        internal void StepCoroutines()
        {
            foreach (Coroutine c in m_coroutines.ToArray())
                if (m_coroutines.Contains(c) && c.Due && !c.Step()) m_coroutines.Remove(c);
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly IEnumerator m_routine;
        private float m_until;
        private int m_frame;

        internal Coroutine(IEnumerator routine) { m_routine = routine; }

        // yield return null waits for the next frame; WaitForSeconds until Time.time has passed its end.
        internal bool Due => Time.frameCount > m_frame && Time.time >= m_until;

        internal bool Step()
        {
            // Started between frames, it counts as stepped in the frame before the next one.
            m_frame = EngineLoop.s_inFrame ? Time.frameCount : Time.frameCount - 1;
            try { if (!m_routine.MoveNext()) return false; }
            catch (Exception e) { Debug.LogError("Coroutine: " + e); return false; }
            m_until = m_routine.Current is WaitForSeconds w ? Time.time + w.m_seconds : Time.time;
            return true;
        }
    }
}
