// Stand-in for Unity's GameObject, Transform and SceneManagement.Scene: the object tree with its components,
// activation (Awake/OnEnable/OnDisable sent as Unity sends them), component lookups and positions that follow
// the parent (rotation and scale included).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;
        private Transform m_transform;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = Array.Find(components, t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            m_transform = (Transform)Attach(transformType);
            foreach (Type t in components) if (t != transformType) Attach(t);
            Wake();
        }

        private GameObject(GameObject source)
        {
            name = source.name;
            layer = source.layer;
            m_active = source.m_active;
        }

        // A sphere has a renderer and a collider of radius 0.5, as Unity makes it.
        public static GameObject CreatePrimitive(PrimitiveType type) => new GameObject(type.ToString(), typeof(MeshRenderer), typeof(SphereCollider));

        /// <summary>
        /// Unity rejects a layer outside 0 to 31 with an error; this stub stores any int.
        /// </summary>
        public int layer { get; set; }
        public Transform transform => m_transform;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (m_transform.m_parent == null || m_transform.m_parent.m_gameObject.activeInHierarchy);
        public Scene scene => new Scene(!m_destroyed);

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            bool was = activeInHierarchy;
            m_active = value;
            ActiveChanged(was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component c = Attach(componentType);
            if (c is MonoBehaviour mb && activeInHierarchy) Activate(mb);
            return c;
        }

        private Component Attach(Type type)
        {
            GameObject before = Component.s_adding;
            Component.s_adding = this;
            try
            {
                Component c = (Component)Activator.CreateInstance(type, true);
                c.m_gameObject = this;
                m_components.Add(c);
                return c;
            }
            finally { Component.s_adding = before; }
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components) if (c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type) => m_components.Find(type.IsInstanceOfType);

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in m_components) if (c is T t) found.Add(t);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            List<Component> found = new List<Component>();
            Collect(found, type, includeInactive);
            return found.Count > 0 ? found[0] : null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<Component> found = new List<Component>();
            Collect(found, typeof(T), includeInactive);
            return found.ConvertAll(c => (T)(object)c).ToArray();
        }

        // Depth first, this object first, as Unity orders them.
        private void Collect(List<Component> found, Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_components) if (type.IsInstanceOfType(c)) found.Add(c);
            foreach (Transform child in m_transform.m_children.ToArray()) child.m_gameObject.Collect(found, type, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
                if (t.m_gameObject.activeInHierarchy && t.m_gameObject.GetComponent<T>() is T found && found != null) return found;
            return default;
        }

        // A newly made tree (new GameObject, Instantiate) wakes as if it had just been switched on.
        internal void Wake() => ActiveChanged(false);

        // Sends Awake/OnEnable or OnDisable through the part of the tree whose activeInHierarchy changed.
        internal void ActiveChanged(bool was)
        {
            bool now = activeInHierarchy;
            if (was == now || m_destroyed) return;
            foreach (Component c in m_components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_destroyed)
                {
                    if (now) Activate(mb);
                    else
                    {
                        mb.m_coroutines.Clear();
                        if (mb.m_awoken && mb.enabled) Send(mb, "OnDisable");
                    }
                }
            foreach (Transform child in m_transform.m_children.ToArray())
                if (child.m_gameObject.m_active) child.m_gameObject.ActiveChanged(was);
        }

        private static void Activate(MonoBehaviour mb)
        {
            if (!mb.m_awoken) { mb.m_awoken = true; Send(mb, "Awake"); }
            if (mb.enabled && !mb.m_destroyed && mb.m_gameObject.activeInHierarchy) Send(mb, "OnEnable");
        }

        internal void DestroyTree()
        {
            if (m_destroyed) return;
            foreach (Transform child in m_transform.m_children.ToArray()) child.m_gameObject.DestroyTree();
            foreach (Component c in m_components.ToArray()) if (!(c is Transform)) c.DestroyComponent();
            m_transform.m_parent?.m_children.Remove(m_transform);
            m_transform.MarkDestroyed();
            MarkDestroyed();
        }

        // The copy Instantiate makes: the same tree, each component a new object of the same type; map takes
        // each original (object and component) to its copy.
        internal GameObject CopyTree(Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(this);
            map[this] = copy;
            foreach (Component c in m_components)
            {
                Component made = copy.Attach(c.GetType());
                if (c is Transform t) copy.m_transform = t.CopyInto((Transform)made);
                map[c] = made;
            }
            foreach (Transform child in m_transform.m_children)
            {
                GameObject sub = child.m_gameObject.CopyTree(map);
                sub.m_transform.m_parent = copy.m_transform;
                copy.m_transform.m_children.Add(sub.m_transform);
            }
            return copy;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        private Vector3 m_localPosition;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;

        public virtual Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        // The scale from this transform's space to the world's (rotation left out of it, as lossyScale does).
        private Vector3 WorldScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.WorldScale, m_localScale);

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        /// <summary>
        /// Scale is applied per axis from the product of the parents' scales, so a rotated parent
        /// with uneven scale never skews a child the way Unity's matrix does.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(WorldScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = WorldScale;
            return new Vector3(s.x != 0f ? local.x / s.x : 0f, s.y != 0f ? local.y / s.y : 0f, s.z != 0f ? local.z / s.z : 0f);
        }

        public Transform parent => m_parent;

        public Transform root => m_parent == null ? this : m_parent.root;

        public int childCount => m_children.Count;

        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        // Each '/'-separated part names a direct child, inactive ones included.
        public Transform Find(string n)
        {
            Transform at = this;
            foreach (string part in n.Split('/'))
            {
                at = at.m_children.Find(c => c.name == part);
                if (at == null) return null;
            }
            return at;
        }

        /// <summary>
        /// With worldPositionStays, Unity also adjusts localScale to keep the world scale; here
        /// only position and rotation are kept, so a new parent with a different scale resizes the
        /// object.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            bool was = m_gameObject.activeInHierarchy;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
            m_gameObject.ActiveChanged(was);
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_parent) if (t == parent) return true;
            return false;
        }

        /// <summary>
        /// Unity orders an object that has no parent among the scene's root objects; here its index
        /// is always 0, and SetSiblingIndex does nothing for it.
        /// </summary>
        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Math.Max(0, Math.Min(index, m_parent.m_children.Count)), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        internal virtual Transform CopyInto(Transform copy)
        {
            copy.m_localPosition = m_localPosition;
            copy.m_localRotation = m_localRotation;
            copy.m_localScale = m_localScale;
            return copy;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly bool m_valid;
        internal Scene(bool valid) { m_valid = valid; }
        public bool IsValid() => m_valid;
    }
}
